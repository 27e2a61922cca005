/*
 * Gives UI elements hover feedback. Each serialized Feedback entry either tints a Graphic or
 * scales a RectTransform. On pointer enter, every entry switches to its highlighted colour or
 * scale, and on pointer exit it goes back to its normal value. Entries of type None, and entries
 * missing the target their type needs, are skipped.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    [System.Serializable]
    public class Feedback
    {
        /// <summary>
        /// Picks which fields of the entry are used. ColorTint uses the graphic and its colours,
        /// and Scale uses the RectTransform, the scales and the duration.
        /// </summary>
        public enum Type { None, ColorTint, Scale }
        public Type FeedbackType;
        
        public Graphic TargetGraphic;
        public Color NormalColor;
        public Color HighlightedColor;
        
        public RectTransform TargetRectTransform;
        public float NormalScale = 1;
        public float HighlightedScale = 1.05f;
        public float ScaleDuration = 0.1f;
    }
    
    public class FeedbackController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private List<Feedback> _feedbacks;
        
        public List<Feedback> Feedbacks
        {
            get => _feedbacks;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_feedbacks == null || _feedbacks.Count == 0)
                return;
            
            foreach (var feedback in _feedbacks)
            {
                if (feedback.FeedbackType == Feedback.Type.ColorTint && feedback.TargetGraphic != null)
                {
                    feedback.TargetGraphic.color = feedback.HighlightedColor;
                }

                if (feedback.FeedbackType == Feedback.Type.Scale && feedback.TargetRectTransform != null)
                {
                    // Starts a DOTween tween that scales uniformly to the highlighted size over
                    // ScaleDuration seconds. With the defaults, that is 1.05 over 0.1 seconds.
                    feedback.TargetRectTransform.DOScale(feedback.HighlightedScale, feedback.ScaleDuration);
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_feedbacks == null || _feedbacks.Count == 0)
                return;
            
            foreach (var feedback in _feedbacks)
            {
                if (feedback.FeedbackType == Feedback.Type.ColorTint && feedback.TargetGraphic != null)
                {
                    // Colour changes are immediate. Only scale is animated.
                    feedback.TargetGraphic.color = feedback.NormalColor;
                }

                if (feedback.FeedbackType == Feedback.Type.Scale && feedback.TargetRectTransform != null)
                {
                    feedback.TargetRectTransform.DOScale(feedback.NormalScale, feedback.ScaleDuration);
                }
            }
        }
    }
}
