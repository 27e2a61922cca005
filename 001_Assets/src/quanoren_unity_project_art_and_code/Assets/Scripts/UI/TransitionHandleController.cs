/*
 * Adds feedback animations to the handle: a scale punch on its rect and a colour flash on its
 * background that eases back to the colour captured in Awake. When the flash ends, each
 * ToggleStateTransition under the handle snaps to the hovered state matching the toggle.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Unity.VectorGraphics;

namespace QuanoRen.UI
{
    /// <summary>
    /// A toggle for transitioning between Manual and Autoplay mode.
    /// </summary>
    public class TransitionHandleController : MonoBehaviour
    {
        [SerializeField] private SVGImage _backgroundImage;

        private RectTransform _rectTransform;
        private Color _originalBackgroundColor;

        public Toggle Toggle { get; private set; }
        public TransitionHandleIconController IconController { get; private set; }

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            Toggle = GetComponent<Toggle>();
            IconController = GetComponent<TransitionHandleIconController>();

            if (_backgroundImage != null)
            {
                _originalBackgroundColor = _backgroundImage.color;
            }
        }

        public void DoPunchScale(float strength = 0.25f, float duration = 0.3f)
        {
            // Skips the punch while any tween targets the rect, so repeated calls do not stack
            // scale offsets.
            if (DOTween.IsTweening(_rectTransform)) return;

            _rectTransform.DOPunchScale(Vector3.one * strength, duration, 10);
        }

        public void DoPunchBorderColor(
            Color color,
            float duration = 0.5f,
            float delay = 1.0f
        )
        {
            if (_backgroundImage == null) return;

            // Kills an earlier flash first, so the fade always starts from the new colour, not
            // from one left mid-tween.
            DOTween.Kill(_backgroundImage);
            _backgroundImage.color = color;

            // Holds the flash colour for delay seconds, then fades back over duration; SetLink
            // kills the tween when this game object is destroyed.
            _backgroundImage
                .DOColor(_originalBackgroundColor, duration)
                .SetDelay(delay)
                .SetLink(gameObject)
                .OnComplete(RefreshToggleVisualState);
        }

        /// <summary>
        /// Let the toggle-state renderers enforce the current toggle state immediately.
        /// </summary>
        private void RefreshToggleVisualState()
        {
            ToggleStateTransition.State state =
                Toggle != null && Toggle.isOn
                    ? ToggleStateTransition.State.HOVERED_ON
                    : ToggleStateTransition.State.HOVERED_OFF;

            ToggleStateTransition[] renderers =
                GetComponentsInChildren<ToggleStateTransition>(includeInactive: true);

            foreach (var renderer in renderers)
            {
                renderer.DoStateTransition(state, instant: true);
            }
        }
    }
}
