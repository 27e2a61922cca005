/*
 * Shows a panel by scaling its RectTransform up to full size and hides it by scaling it down to
 * zero, either instantly or with a tween.
 */
using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SimpleRectScaler : PanelControllerComponent
    {
        [Header("SimpleRectScaler")]
        /// <summary>
        /// This RectTransform's Local Scale will be increased and decreased
        /// </summary>
        [SerializeField] RectTransform _rect;
        [SerializeField] float _tolerance = 0.1f;

        public override void SetVisibleImmediate(bool isOn)
        {
            if (isOn)
            {
                _rect.localScale = Vector3.one;
            }
            else
            {
                _rect.localScale = Vector3.zero;
            }
        }

        public override void SetVisible(bool isOn)
        {
            // The tween runs from the current scale, so reversing a half-finished change continues
            // from where it stopped; the ease curve used depends on the direction.
            var t = _rect.DOScale(isOn ? Vector3.one : Vector3.zero, _tweenTime, _tolerance);
            if (isOn)
            {
                if (_showTweenEaseCurve)
                {
                    t.SetEase(_showTweenEaseCurve.Curve);
                }
            }
            else
            {
                if (_hideTweenEaseCurve)
                {
                    t.SetEase(_hideTweenEaseCurve.Curve);
                }
            }
        }
    }
}
