/*
 * Drives a pill-shaped UI element that is visible only in edit mode. It tints a background through
 * AnimationGroupColorResolver from edit, selected, hovered and pressed state, and feeds that state
 * from pointer input on a generated transparent child. Hover and press have two sources, the
 * pill's own body and a paired value set through SetPairedHover and SetPairedPressed, and either
 * one counts as active. Init must run first, because it stores the references that CreateHitArea
 * and RefreshColor read. Changes in body hover and press are also raised through HoverChanged and
 * PressedChanged for listeners.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AnimationGroupPillController : MonoBehaviour
    {
        private Graphic _background;
        private TMPro.TMP_Text _label;
        private RectTransform _buttonSection;
        private AnimationGroupColorConfig _colorConfig;

        private bool _isEditMode;
        private bool _isSelected;
        private bool _isHovered;
        private bool _isPressed;
        /// <summary>
        /// Set only from outside through SetPairedHover and SetPairedPressed, and OR-ed with the
        /// body's own flags in RefreshColor.
        /// </summary>
        private bool _pairedHovered;
        private bool _pairedPressed;

        public event Action OnClicked;
        public event Action<bool> HoverChanged;
        public event Action<bool> PressedChanged;

        public void Init(Graphic background, TMPro.TMP_Text label, AnimationGroupColorConfig colorConfig, RectTransform buttonSection = null)
        {
            _background = background;
            _label = label;
            _colorConfig = colorConfig;
            _buttonSection = buttonSection;

            if (_background != null)
            {
                // Turning this off means pointer events on the pill body reach it only through the
                // HitArea child created next.
                _background.raycastTarget = false;
            }

            // This must come after _buttonSection is assigned, because the hit area's left inset
            // is read from it.
            CreateHitArea();
            // Init puts the pill in non-edit mode, which deactivates its GameObject, so a freshly
            // initialised pill is hidden.
            SetEditMode(false, false);
        }

        public void SetData(string displayType)
        {
            if (_label != null)
            {
                _label.text = AnimationGroupColorResolver.DisplayTypeToLabel(displayType);
            }
        }

        public void SetEditMode(bool editMode, bool instant = false)
        {
            _isEditMode = editMode;
            // Leaving edit mode drops all pointer state, own and paired, so the pill does not
            // reappear stuck hovered or pressed.
            if (!editMode)
            {
                _isHovered = false;
                _isPressed = false;
                _pairedHovered = false;
                _pairedPressed = false;
            }

            // Visibility follows edit mode, and while the pill is inactive its HitArea child gets
            // no pointer events.
            gameObject.SetActive(editMode);
            RefreshColor(instant);
        }

        public void SetPairedHover(bool hovered)
        {
            // An inactive pill ignores paired updates, so the reset done on leaving edit mode is
            // not undone while it is hidden.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            _pairedHovered = hovered;
            RefreshColor();
        }

        public void SetPairedPressed(bool pressed)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            _pairedPressed = pressed;
            RefreshColor();
        }

        public void SetSelected(bool selected, bool instant = false)
        {
            _isSelected = selected;
            RefreshColor(instant);
        }

        private void RefreshColor(bool instant = false)
        {
            // Hover and press count as active when either the body or the paired control reports
            // them.
            AnimationGroupColorResolver.Apply(
                _background,
                _isEditMode,
                _isSelected,
                _isHovered || _pairedHovered,
                _isPressed || _pairedPressed,
                _colorConfig,
                instant);
        }

        /// <summary>
        /// Attaches a transparent Image covering from the right edge of the PlayPreviewSection
        /// to the right edge of the pill. The preview section is NOT covered, so its own button
        /// keeps receiving its events without any additional layout or z-order work.
        /// </summary>
        private void CreateHitArea()
        {
            var hitArea = new GameObject("HitArea", typeof(RectTransform), typeof(Image));
            hitArea.transform.SetParent(transform, false);

            var image = hitArea.GetComponent<Image>();
            // The image is fully transparent but still a raycast target, so it catches pointer
            // events without drawing anything.
            image.color = Color.clear;
            image.raycastTarget = true;

            var le = hitArea.AddComponent<LayoutElement>();
            // This keeps a parent layout group from sizing or positioning the hit area, so the
            // anchors and offsets below decide its rect.
            le.ignoreLayout = true;

            var rt = hitArea.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;

            // The inset is computed once, at creation. A button section with a preferred width of
            // 48 makes the hit area start 48 units in from the pill's left edge and stretch to its
            // right edge. Later width changes are not picked up.
            float leftInset = _buttonSection != null ? LayoutUtility.GetPreferredWidth(_buttonSection) : 0f;
            rt.offsetMin = new Vector2(leftInset, 0f);
            rt.offsetMax = Vector2.zero;

            hitArea.AddComponent<PillBodyInteractionHandler>().Init(this);
        }

        private void OnBodyPointerEnter()
        {
            _isHovered = true;
            HoverChanged?.Invoke(true);
            RefreshColor();
        }

        /// <summary>
        /// Events and a recolor fire only for flags that were actually set, so an exit with no
        /// prior enter or press does nothing.
        /// </summary>
        private void OnBodyPointerExit()
        {
            bool wasHovered = _isHovered;
            bool wasPressed = _isPressed;
            _isHovered = false;
            _isPressed = false;
            if (wasHovered)
            {
                HoverChanged?.Invoke(false);
            }

            if (wasPressed)
            {
                PressedChanged?.Invoke(false);
            }

            if (wasHovered || wasPressed)
            {
                RefreshColor();
            }
        }

        private void OnBodyPointerDown()
        {
            _isPressed = true;
            PressedChanged?.Invoke(true);
            RefreshColor();
        }

        /// <summary>
        /// Unlike exit, this raises PressedChanged(false) unconditionally, even when an exit has
        /// already cleared the press.
        /// </summary>
        private void OnBodyPointerUp()
        {
            _isPressed = false;
            PressedChanged?.Invoke(false);
            RefreshColor();
        }

        private void OnBodyPointerClick()
        {
            OnClicked?.Invoke();
        }

        /// <summary>
        /// Sits on the HitArea child and forwards each pointer callback to the owning pill's
        /// private handlers. Its only state is the back reference set by Init.
        /// </summary>
        private class PillBodyInteractionHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            private AnimationGroupPillController _pill;

            public void Init(AnimationGroupPillController pill)
            {
                _pill = pill;
            }

            public void OnPointerClick(PointerEventData eventData) => _pill.OnBodyPointerClick();
            public void OnPointerEnter(PointerEventData eventData) => _pill.OnBodyPointerEnter();
            public void OnPointerExit(PointerEventData eventData) => _pill.OnBodyPointerExit();
            public void OnPointerDown(PointerEventData eventData) => _pill.OnBodyPointerDown();
            public void OnPointerUp(PointerEventData eventData) => _pill.OnBodyPointerUp();
        }
    }
}
