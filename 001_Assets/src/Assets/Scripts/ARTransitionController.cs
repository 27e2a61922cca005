/*
 * Fades an image to opaque over half of _transitionDuration, runs the callback while it covers the
 * view, then fades it back out and deactivates this object.
 */
using System;
using DG.Tweening;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen
{
    public class ARTransitionController : MonoBehaviour
    {
        [SerializeField] private float _transitionDuration;
        [SerializeField] private Image _transitionImage;

        public void DoTransition(Action callback = null)
        {
            // Finishes any fade still running on the image so the new fades start from a settled
            // state.
            DOTween.Kill(_transitionImage, true);
            
            gameObject.SetActive(true);
            
            UIController.Instance.DescriptionCanvasController.HideAllLabels();
            _transitionImage.DOFade(1, _transitionDuration * 0.5f).OnComplete(() =>
            {
                // Runs at full opacity, so scene changes made here happen behind the image.
                callback?.Invoke();
                
                _transitionImage.DOFade(0, _transitionDuration * 0.5f).OnComplete(() =>
                {
                    gameObject.SetActive(false);
                });
            });
        }
    }
}
