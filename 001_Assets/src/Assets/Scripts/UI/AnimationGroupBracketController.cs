/*
 * Makes an animation group bracket clickable and colors it from its state. Init stores the body
 * and border graphics and the color config, adds a transparent full-size hit area and resets all
 * state. The hit area's raycast filter lets clicks inside exclusion rects pass through. Pointer
 * handlers update the bracket's own hover and pressed flags and raise HoverChanged and
 * PressedChanged; SetPairedHover and SetPairedPressed accept the same states from outside.
 * RefreshColor ORs own and paired flags and passes them, with edit mode and selection, to
 * AnimationGroupColorResolver.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AnimationGroupBracketController : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler,
            IPointerDownHandler, IPointerUpHandler
    {
        private Graphic _visualImage;
        private Graphic _borderGraphic;
        private AnimationGroupColorConfig _colorConfig;

        private BracketRaycastFilter _raycastFilter;
        private bool _isEditMode;
        private bool _isSelected;
        private bool _isHovered;
        private bool _isPressed;
        private bool _pairedHovered;
        private bool _pairedPressed;

        /// <summary>
        /// Stored by Init but not read anywhere in this class.
        /// </summary>
        public float VerticalPadding { get; private set; }
        public float HorizontalPadding { get; private set; }

        public event Action OnClicked;
        public event Action<bool> HoverChanged;
        public event Action<bool> PressedChanged;

        /// <summary>
        /// Must run before any pointer event or color call, since RefreshColor reads the graphics
        /// and config set here. Each call adds another hit area child.
        /// </summary>
        public void Init(Graphic visualImage, Graphic borderGraphic, AnimationGroupColorConfig colorConfig,
            float verticalPadding, float horizontalPadding, List<RectTransform> exclusions)
        {
            _visualImage = visualImage;
            _borderGraphic = borderGraphic;
            _colorConfig = colorConfig;
            VerticalPadding = verticalPadding;
            HorizontalPadding = horizontalPadding;

            // Always pure white for selection/unselection
            if (_borderGraphic != null)
            {
                _borderGraphic.color = Color.white;
            }

            CreateHitArea(exclusions);
            // Starts out of edit mode with every hover and pressed flag cleared, and paints the
            // initial colors.
            SetEditMode(editMode: false);
        }

        /// <summary>
        /// Has no effect before Init, when no filter exists yet.
        /// </summary>
        public void UpdateExclusions(List<RectTransform> exclusions)
        {
            if (_raycastFilter != null)
            {
                _raycastFilter.SetExclusions(exclusions);
            }
        }

        /// <summary>
        /// Switching mode drops every hover and pressed flag, own or paired, so no highlight
        /// carries over into the new mode.
        /// </summary>
        public void SetEditMode(bool editMode, bool instant = false)
        {
            _isEditMode = editMode;
            _isHovered = false;
            _isPressed = false;
            _pairedHovered = false;
            _pairedPressed = false;
            RefreshColor(instant);
        }

        /// <summary>
        /// Mirrored state from outside. It is ORed with this bracket's own hover in RefreshColor
        /// and does not raise HoverChanged.
        /// </summary>
        public void SetPairedHover(bool hovered)
        {
            _pairedHovered = hovered;
            RefreshColor();
        }

        public void SetPairedPressed(bool pressed)
        {
            _pairedPressed = pressed;
            RefreshColor();
        }

        public void SetSelected(bool selected, bool instant = false)
        {
            _isSelected = selected;
            RefreshColor(instant);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            OnClicked?.Invoke();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            HoverChanged?.Invoke(true);
            RefreshColor();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            HoverChanged?.Invoke(false);
            // Always clear pressed on exit.
            if (_isPressed)
            {
                _isPressed = false;
                PressedChanged?.Invoke(false);
            }
            RefreshColor();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _isPressed = true;
            PressedChanged?.Invoke(true);
            RefreshColor();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // A release always raises PressedChanged(false), even when exit has already cleared
            // the flag and raised it once.
            _isPressed = false;
            PressedChanged?.Invoke(false);
            RefreshColor();
        }

        private void RefreshColor(bool instant = false)
        {
            // Example: not hovered itself but paired-hovered gives hovered = true, so the body
            // shows hover while the pointer is only over the other bracket. The border ignores
            // hover and press and depends only on edit mode and selection.
            AnimationGroupColorResolver.ApplyBracketBody(_visualImage, _isEditMode, _isSelected,
                _isHovered || _pairedHovered, _isPressed || _pairedPressed, _colorConfig, instant);
            AnimationGroupColorResolver.ApplyBracketBorder(_borderGraphic, _isEditMode, _isSelected,
                _colorConfig, instant);
        }

        private void CreateHitArea(List<RectTransform> exclusions)
        {
            GameObject hitArea = new GameObject("HitArea", typeof(RectTransform), typeof(Image), typeof(BracketRaycastFilter));
            hitArea.transform.SetParent(transform, false);

            Graphic hitImage = hitArea.GetComponent<Image>();
            // The Image is transparent but still a raycast target, so it catches pointer events
            // across the bracket without drawing anything.
            hitImage.color = Color.clear;
            hitImage.raycastTarget = true;

            // Add exclusion logic - clicks on exclusions will pass through to elements underneath
            _raycastFilter = hitArea.GetComponent<BracketRaycastFilter>();
            _raycastFilter.SetExclusions(exclusions);

            RectTransform hitRect = hitArea.GetComponent<RectTransform>();
            // Zero offsets with 0..1 anchors stretch the hit area to exactly the parent's rect.
            hitRect.anchorMin = Vector2.zero;
            hitRect.anchorMax = Vector2.one;
            hitRect.offsetMin = Vector2.zero;
            hitRect.offsetMax = Vector2.zero;
        }

        // Custom component that filters raycasts based on exclusion areas
        private class BracketRaycastFilter : MonoBehaviour, ICanvasRaycastFilter
        {
            private List<RectTransform> _exclusions;

            /// <summary>
            /// Keeps the caller's list by reference, so later changes to that list change which
            /// points are excluded without another call.
            /// </summary>
            public void SetExclusions(List<RectTransform> exclusions)
            {
                _exclusions = exclusions;
            }

            public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
            {
                // A null list accepts every point. Otherwise, a point inside any non-null
                // exclusion rect is rejected; null entries are skipped, and an empty list accepts
                // all points.
                if (_exclusions == null)
                {
                    return true;
                }

                foreach (RectTransform exclusion in _exclusions)
                {
                    if (exclusion != null && RectTransformUtility.RectangleContainsScreenPoint(exclusion, screenPoint, eventCamera))
                    {
                        return false; // Reject this raycast, let it pass to elements underneath
                    }
                }

                return true; // Accept this raycast
            }
        }
    }
}
