/*
 * Shows a panel by sliding its RectTransform from a shifted position back to its rest position,
 * and hides it by sliding the other way. The rest position is the local position found in Awake or
 * on the first call, and the offset is added to it to get the hidden position.
 */
using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SimpleRectOffsetSlide : PanelControllerComponent
    {
        [Header("SimpleRectOffsetSlide")]
        /// <summary>
        /// This RectTransform's Position will be offset and moved
        /// </summary>
        [SerializeField] RectTransform _rect;
        /// <summary>
        /// We will offset by this amount relative to the RectTransform's local position
        /// </summary>
        [SerializeField] Vector3 _localOffsetStart;
        [SerializeField] float _tolerance = 0.1f;

        private bool _setDefaultPos;
        private Vector3 _defaultLocalPosition;

        void Awake()
        {
            SetDefaultPosition();
        }

        /// <summary>
        /// The rest position is recorded once, so later calls always measure from it rather than
        /// from wherever the last slide stopped.
        /// </summary>
        void SetDefaultPosition()
        {
            if (!_setDefaultPos)
            {
                _defaultLocalPosition = _rect.localPosition;
                _setDefaultPos = true;
            }
        }

        public override void SetVisibleImmediate(bool isOn)
        {
            // Covers calls made before Awake has run.
            SetDefaultPosition();
            if (isOn)
            {
                _rect.localPosition = _defaultLocalPosition;
            }
            else
            {
                // With a rest position of (0, 0, 0) and an offset of (0, -200, 0), the hidden
                // position is (0, -200, 0).
                _rect.localPosition = _defaultLocalPosition + _localOffsetStart;
            }
        }

        public override void SetVisible(bool isOn)
        {
            SetDefaultPosition();
            if (isOn)
            {
                // Each slide first jumps to its starting point, so a slide begun mid-way restarts
                // from the far end rather than from the current position.
                _rect.localPosition = _defaultLocalPosition + _localOffsetStart;
                var t = _rect.DOLocalMove(_defaultLocalPosition, _tweenTime, _tolerance);
                if (_showTweenEaseCurve)
                {
                    t.SetEase(_showTweenEaseCurve.Curve);
                }
            }   
            else
            {
                _rect.localPosition = _defaultLocalPosition;
                var t = _rect.DOLocalMove(_defaultLocalPosition + _localOffsetStart, _tweenTime, _tolerance);
                if (_hideTweenEaseCurve)
                {
                    t.SetEase(_hideTweenEaseCurve.Curve);
                }
            }
        }
    }
}
