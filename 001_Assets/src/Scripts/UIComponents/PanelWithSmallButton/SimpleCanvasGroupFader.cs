/*
 * Shows and hides a panel by fading a CanvasGroup's alpha, and switches its input on or off at the
 * same time.
 */
using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SimpleCanvasGroupFader : PanelControllerComponent
    {
        [Header("SimpleCanvasGroupFader")]
        [SerializeField] CanvasGroup _canvasGroup;

        Tweener _tween;

        bool _isOn;

        public override void SetVisible(bool isOn)
        {
            // Repeat requests for the recorded state are ignored. Because _isOn starts false, a
            // first SetVisible(false) does nothing even if the group is visible.
            if (_isOn == isOn)
            {
                return;
            }

            _isOn = isOn;

            // Kills the running fade so that a reversal mid-fade starts from the current alpha.
            _tween?.Kill();
            if (isOn)
            {
                _tween = _canvasGroup.DOFade(1.0f, _tweenTime);
                if (_showTweenEaseCurve)
                {
                    _tween?.SetEase(_showTweenEaseCurve.Curve);
                }
            }
            else
            {
                _tween = _canvasGroup.DOFade(0.0f, _tweenTime);
                if (_hideTweenEaseCurve)
                {
                    _tween?.SetEase(_hideTweenEaseCurve.Curve);
                }
            }

            _canvasGroup.interactable = isOn;
            _canvasGroup.blocksRaycasts = isOn;
        }

        public override void SetVisibleImmediate(bool isOn)
        {
            // There is no repeat check here, and _isOn is updated so that later SetVisible calls
            // compare against this state.
            _isOn = isOn;
            _tween?.Kill();

            _canvasGroup.alpha = isOn ? 1 : 0;
            _canvasGroup.interactable = isOn;
            _canvasGroup.blocksRaycasts = isOn;
        }
    }
}
