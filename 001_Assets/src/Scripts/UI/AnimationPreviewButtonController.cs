/*
 * Controls a play/stop preview button. It picks the icon sprite and tints the background through
 * AnimationGroupColorResolver from edit mode, group selection, playback, hover and press state. As
 * with the pill, hover and press combine the button's own HitArea input with paired values pushed
 * in from outside. Unlike the pill, it never deactivates itself, and its click is raised only
 * while edit mode is on. Each public setter returns early when its value is unchanged, so repeated
 * calls cost no recolor.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AnimationPreviewButtonController : MonoBehaviour
    {
        private Graphic _background;
        private Image _icon;
        private Sprite _playSprite;
        private Sprite _stopSprite;
        private AnimationGroupColorConfig _colorConfig;
        /// <summary>
        /// These three overlay colors are used while the group is selected, one each for idle,
        /// hover and pressed. This class only passes them through to the resolver.
        /// </summary>
        private Color _selectedIdleOverlay;
        private Color _selectedHoverOverlay;
        private Color _selectedPressedOverlay;

        private bool _isEditMode;
        private bool _isHovered;
        private bool _isPressed;
        private bool _isPreviewPlaying;
        private bool _isGroupSelected;
        private bool _pairedHovered;
        private bool _pairedPressed;

        public event Action OnClicked;

        public void Init(
            Graphic background,
            Image icon,
            Sprite playSprite,
            Sprite stopSprite,
            AnimationGroupColorConfig colorConfig,
            Color selectedIdleOverlay,
            Color selectedHoverOverlay,
            Color selectedPressedOverlay)
        {
            _background = background;
            _icon = icon;
            _playSprite = playSprite;
            _stopSprite = stopSprite;
            _colorConfig = colorConfig;
            _selectedIdleOverlay = selectedIdleOverlay;
            _selectedHoverOverlay = selectedHoverOverlay;
            _selectedPressedOverlay = selectedPressedOverlay;

            if (_icon != null)
            {
                // With this off, pointer events land on the HitArea child rather than on the icon.
                _icon.raycastTarget = false;
            }

            if (_background != null)
            {
                // The background starts from a white base color before any state is applied
                // through the resolver.
                _background.color = Color.white;
            }

            // The input target and the initial play sprite are set up before any mode is applied.
            CreateHitArea();
            RefreshIcon();
            SetEditMode(false, true);
        }

        public void SetEditMode(bool editMode, bool instant = false)
        {
            // A call with the current mode is ignored, so it causes no recolor and does not reset
            // pointer state.
            if (_isEditMode == editMode)
            {
                return;
            }

            _isEditMode = editMode;
            // Leaving edit mode clears own and paired pointer flags, so the button does not keep a
            // hover or press tint.
            if (!editMode)
            {
                _isHovered = false;
                _isPressed = false;
                _pairedHovered = false;
                _pairedPressed = false;
            }

            RefreshColor(instant);
        }

        public void SetPairedHover(bool hovered)
        {
            if (_pairedHovered == hovered)
            {
                return;
            }

            _pairedHovered = hovered;
            RefreshColor();
        }

        public void SetPairedPressed(bool pressed)
        {
            if (_pairedPressed == pressed)
            {
                return;
            }

            _pairedPressed = pressed;
            RefreshColor();
        }

        public void SetGroupSelected(bool selected)
        {
            if (_isGroupSelected == selected)
            {
                return;
            }

            _isGroupSelected = selected;
            RefreshColor();
        }

        public void SetPreviewPlaying(bool playing)
        {
            if (_isPreviewPlaying == playing)
            {
                return;
            }

            _isPreviewPlaying = playing;
            // A change in playback affects both the sprite and the tint, so both are refreshed.
            RefreshIcon();
            RefreshColor();
        }

        private void RefreshColor(bool instant = false)
        {
            AnimationGroupColorResolver.ApplyPreviewButtonBackground(
                _background,
                _isEditMode,
                _isGroupSelected,
                _isPreviewPlaying,
                _isHovered || _pairedHovered,
                _isPressed || _pairedPressed,
                _colorConfig,
                _selectedIdleOverlay,
                _selectedHoverOverlay,
                _selectedPressedOverlay,
                instant);
        }

        private void RefreshIcon()
        {
            if (_icon == null)
            {
                return;
            }

            // The sprite is stop while playing and also during a press. When not playing, pressing
            // shows stop and releasing shows play again.
            _icon.sprite = _isPreviewPlaying || _isPressed ? _stopSprite : _playSprite;
        }

        /// <summary>
        /// Attaches a transparent Image covering the section's RectTransform to this controller's
        /// GameObject.
        /// </summary>
        private void CreateHitArea()
        {
            var hitArea = new GameObject("HitArea", typeof(RectTransform), typeof(Image));
            hitArea.transform.SetParent(transform, false);

            var image = hitArea.GetComponent<Image>();
            image.color = Color.clear;
            image.raycastTarget = true;

            var le = hitArea.AddComponent<LayoutElement>();
            le.ignoreLayout = true;

            var rt = hitArea.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // With full-stretch anchors and zero offsets, the hit area covers the button's rect
            // exactly. The pill's hit area, by contrast, is inset from the left.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            hitArea.AddComponent<PreviewButtonHitAreaHandler>().Init(this);
        }

        /// <summary>
        /// Sits on the HitArea child. As a nested class, it reads and writes the controller's
        /// private fields directly and calls its refresh methods.
        /// </summary>
        private class PreviewButtonHitAreaHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            private AnimationPreviewButtonController _button;

            public void Init(AnimationPreviewButtonController button)
            {
                _button = button;
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                // Outside edit mode, hover and press still tint the button, but OnClicked is not
                // raised.
                if (_button._isEditMode)
                {
                    _button.OnClicked?.Invoke();
                }
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                _button._isHovered = true;
                _button.RefreshColor();
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                // Exit clears the press as well as the hover, so dragging off the button drops the
                // pressed tint.
                _button._isHovered = false;
                _button._isPressed = false;
                _button.RefreshColor();
            }

            public void OnPointerDown(PointerEventData eventData)
            {
                // A press swaps to the stop sprite at once, before any click is raised.
                _button._isPressed = true;
                _button.RefreshIcon();
                _button.RefreshColor();
            }

            public void OnPointerUp(PointerEventData eventData)
            {
                _button._isPressed = false;
                _button.RefreshIcon();
                _button.RefreshColor();
            }
        }
    }
}
