/*
 * Shows or hides a panel by changing its LayoutElement minimum size, with a tween or at once. The
 * element's starting minimum and preferred sizes are cached once, in Awake or on the first call to
 * either setter. SetVisible tweens the minimum size over the inherited _tweenTime.
 * SetVisibleImmediate kills any running tween and writes the sizes directly.
 */
using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class LayoutElementResizer : PanelControllerComponent
    {
        [Header("LayoutElementResizer")]
        /// <summary>
        /// This LayoutElement's LayoutElement will be resized
        /// </summary>
        [SerializeField] LayoutElement _layoutElement;

        /// <summary>
        /// -1 is LayoutElement's "unset" value, so an axis that stays at -1 is treated as having no
        /// size to restore.
        /// </summary>
        private float _openedMinWidth = -1;
        private float _openedMinHeight = -1;
        private float _preferredWidth = -1;
        private float _preferredHeight = -1;

        /// <summary>
        /// Makes sure the cached sizes are read only once, so later calls never overwrite them with
        /// a half-closed size.
        /// </summary>
        private bool _gotDefaultValues;

        /// <summary>
        /// Killed before each new tween so two tweens never drive the minimum size at the same
        /// time.
        /// </summary>
        Tweener _tween;

        /// <summary>
        /// Starts true, so the element is taken as open and a first SetVisible(true) returns
        /// without tweening.
        /// </summary>
        bool _isOn = true;

        void Awake()
        {
            GetDefaultValues();
        }

        void GetDefaultValues()
        {
            if (!_gotDefaultValues)
            {
                _gotDefaultValues = true;
                _openedMinWidth = _layoutElement.minWidth;
                _openedMinHeight = _layoutElement.minHeight;
                _preferredWidth = _layoutElement.preferredWidth;
                _preferredHeight = _layoutElement.preferredHeight;
            }
        }

        public override void SetVisible(bool isOn)
        {
            if (_isOn == isOn)
            {
                return;
            }
            GetDefaultValues();
            // When both cached minimums are -1, there is nothing to animate and _isOn is left
            // unchanged.
            if (_openedMinWidth > -1 || _openedMinHeight > -1)
            {
                _isOn = isOn;

                if (isOn)
                {
                    float width = Mathf.Clamp(_openedMinWidth, -1, _openedMinWidth);
                    float height = Mathf.Clamp(_openedMinHeight, -1, _openedMinHeight);

                    Vector2 newSize = new Vector2(width, height);
                    _tween?.Kill();
                    _tween = _layoutElement.DOMinSize(newSize, _tweenTime);
                }
                else
                {
                    // Closing tweens both axes toward -1, LayoutElement's "unset" value.
                    Vector2 newSize = Vector2.one * -1;
                    _tween?.Kill();
                    _tween = _layoutElement.DOMinSize(newSize, _tweenTime);
                }
            }
        }

        public override void SetVisibleImmediate(bool isOn)
        {
            _isOn = isOn;
            _tween?.Kill();
            GetDefaultValues();
            // Here closing writes 0 instead of -1, and each axis changes only if its cached
            // minimum was set.
            if (_openedMinHeight > -1)
            {
                _layoutElement.minHeight = isOn ? _openedMinHeight : 0f;
            }
            if (_openedMinWidth > -1)
            {
                _layoutElement.minWidth = isOn ? _openedMinWidth : 0f;
            }
        }
    }
}
