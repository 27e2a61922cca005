/*
 * Scales this object's transform to a size chosen per toggle state. It tweens over _tweenDuration
 * with DOTween in play mode and snaps otherwise. On non-desktop devices Off can be replaced by the
 * highlighted scale, so touch screens show the hover size at rest.
 */
using DG.Tweening;
using UnityEngine;

namespace QuanoRen.UI
{
    [ExecuteInEditMode]
    public class ToggleScaleTransition : ToggleStateTransition
    {
        [SerializeField]
        private Vector3 _onScale = Vector3.one;
        [SerializeField]
        private Vector3 _offScale = Vector3.one;
        [SerializeField]
        private Vector3 _disabledScale = Vector3.one;
        [SerializeField]
        private Vector3 _highlightedScale = Vector3.one;
        [Tooltip("On touch devices (iPad), use the highlighted scale as the default Off state.")]
        [SerializeField]
        private bool _useHighlightedAsDefault = false;
        
        [SerializeField]
        private float _tweenDuration = 0.15f;
        private Tweener _activeTween;
        [SerializeField]
        private State _currentSelectionState = State.Off;

        public override void DoStateTransition(State state, bool instant){
            _currentSelectionState = state;
            
            // With no GameManager instance the device counts as desktop, so the
            // highlighted-as-default swap stays off.
            bool isTouchDevice = GameManager.Instance != null && GameManager.Instance.CurrentDevice != DeviceCategory.Desktop;

            var scale = state switch
            {
                State.On => _onScale,
                State.Off => _useHighlightedAsDefault && isTouchDevice ? _highlightedScale : _offScale,
                State.Disabled => _disabledScale,
                State.Highlighted => _highlightedScale,
                _ => transform.localScale
            };
            
            // Any running tween is stopped first so an older tween cannot keep pulling the scale
            // toward a previous state.
            _activeTween?.Kill();
            
            // When editing, don't animate state change
            if (instant || !Application.isPlaying || _tweenDuration <= 0f){
                transform.localScale = scale;
                return;
            }

            // Independent update makes the tween run on unscaled time, so it still plays when
            // Time.timeScale is zero.
            _activeTween = transform.DOScale(scale, _tweenDuration).SetEase(Ease.OutCubic).SetUpdate(isIndependentUpdate: true);
        }

        void OnDestroy() => _activeTween?.Kill();
    }
}
