using UnityEngine;
using UnityEngine.UI;
using Unity.VectorGraphics;

namespace QuanoRen.UI
{
    /// <summary>
    /// Swaps the icon and background sprites on a TransitionHandle button
    /// between two layouts, and refreshes the active state transition so the
    /// new sprites pick up the current toggle state immediately (no flash).
    /// </summary>
    public class TransitionHandleIconController : MonoBehaviour
    {
        [SerializeField] private ToggleSVGTransition _iconTransition;
        [SerializeField] private ToggleSVGTransition _borderTransition;
        [SerializeField] private SVGImage _backgroundImage;

        [Header("Manual (chevron)")]
        [SerializeField] private SpriteSet _manual;

        [Header("Autoplay (double-triangle)")]
        [SerializeField] private SpriteSet _autoplay;

        [System.Serializable]
        public struct SpriteSet
        {
            public Sprite IconOn;
            public Sprite IconOff;
            public Sprite BorderOn;
            public Sprite BorderOff;
            public Sprite Background;
        }

        private Toggle _toggle;

        void Awake()
        {
            _toggle = GetComponent<Toggle>();
        }

        public void SetAutoplay(bool isAutoplay)
        {
            var set = isAutoplay ? _autoplay : _manual;

            if (_iconTransition != null)
                _iconTransition.SetSprites(set.IconOn, set.IconOff);

            if (_borderTransition != null)
                _borderTransition.SetSprites(set.BorderOn, set.BorderOff);

            if (_backgroundImage != null)
                _backgroundImage.sprite = set.Background;

            // Force a refresh so the new sprites pick up the current toggle
            // state without waiting for the user to toggle again.
            if (_toggle != null)
            {
                var state = _toggle.isOn
                    ? ToggleStateTransition.State.HOVERED_ON
                    : ToggleStateTransition.State.HOVERED_OFF;

                if (_iconTransition != null)
                    _iconTransition.DoStateTransition(state, instant: true);

                if (_borderTransition != null)
                    _borderTransition.DoStateTransition(state, instant: true);
            }
        }
    }
}
