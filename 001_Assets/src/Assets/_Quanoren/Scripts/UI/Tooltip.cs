/*
 * Attaches a hover or tap tooltip to a UI element. On desktop, pointer enter and exit feed a hover
 * state that Update re-evaluates every frame. Once the pointer is over this element rather than a
 * nested control, and the mouse has rested for the appear delay, a TooltipPanelController is
 * created and shown at the cursor. Leaving, clicking or disabling hides the panel, which destroys
 * itself after fading, so a later hover creates a fresh one. On other devices the component stays
 * active only in tap mode, where a tap shows the tooltip until more than two seconds pass. Pointer
 * down and up are forwarded to parent handlers.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] string _descriptionText;
        [SerializeField] string _mobileDescriptionText;

        [Header("Shortcut Settings")]
        [SerializeField] bool _isShortcutDifferentForPlatforms;
        [SerializeField] string _shortcutText;
        [SerializeField] string _shortcutTextMac;
        [SerializeField] string _shortcutTextWindows;
        [Header("Desktop Settings")]
        [SerializeField] double _desktopAppearDelay = 0.3d;
        [SerializeField] bool _hideWhileDragging = true;
        [Header("Mobile Settings")]
        [SerializeField] bool _mobileShowOnTap;

        [Tooltip("Long form tools tips are for displaying really long text.\nThey only have one line and show an elipisis when overflowed.")]
        [SerializeField] bool _isLongForm;
        /// <summary>
        /// This flag is read only when a panel is created, so changing it while a panel exists
        /// takes effect on the next one.
        /// </summary>
        public bool IsLongForm { get => _isLongForm; set => _isLongForm = value; }

        public void SetText(string descriptionText, string shortcutText = "")
        {
            _isShortcutDifferentForPlatforms = false;
            _descriptionText = descriptionText;
            _shortcutText = shortcutText;
        }

        public void SetText(string descriptionText, string shortcutTextMac, string shortcutTextWindows)
        {
            _isShortcutDifferentForPlatforms = true;
            _descriptionText = descriptionText;
            _shortcutTextMac = shortcutTextMac;
            _shortcutTextWindows = shortcutTextWindows;
        }

        /// <summary>
        /// Holds the Time.time of the last mobile tap; -1 means no fade-out is pending.
        /// </summary>
        float _mobileDelayFadeStart = -1;
        const float _mobileFadeDelay = 2f;

        private void Start()
        {
            TryGetComponent(out _ownSelectable);

            // Non-desktop devices without tap mode get no tooltip at all, so the component
            // disables itself and Update stops running.
            if (JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Desktop && !_mobileShowOnTap)
            {
                enabled = false;
            }
        }

        private void Update()
        {
            // Hover is recomputed every frame from the stored event data, so a change in its
            // pointerEnter target, such as moving onto a nested control, is picked up between
            // enter and exit events.
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                UpdateDesktopHover();
            }

            if (JigSingleton<GameManager>.Instance.CurrentDevice is DeviceCategory.Desktop
                && _desktopShowTooltip
                && _tooltip == null)
            {
                // Holding the left button keeps the timer at zero, so no tooltip pops up during a
                // drag.
                if (_hideWhileDragging && Input.GetMouseButton(0))
                {
                    _desktopCurrentTime = 0;
                    return;
                }

                // Only still time counts toward the delay, and any mouse movement restarts it.
                // With the default 0.3 s at 60 fps, about 18 motionless frames are needed.
                if (!InputsCore.IsMouseMoving())
                {
                    _desktopCurrentTime += Time.deltaTime;
                }
                else
                {
                    _desktopCurrentTime = 0;
                }

                if (_desktopCurrentTime >= _desktopAppearDelay)
                {
                    _desktopCurrentTime = 0;
                    CreateAndShowTooltip();
                }
            }

            // Tap-shown tooltips are hidden once more than two seconds have passed; the panel's
            // own fade then destroys it.
            if (_mobileDelayFadeStart > -1 && _tooltip && Time.time - _mobileDelayFadeStart > _mobileFadeDelay)
            {
                _mobileDelayFadeStart = -1;
                _tooltip.Hide();
            }
        }

        /// <summary>
        /// Seconds of motionless hover counted toward _desktopAppearDelay.
        /// </summary>
        float _desktopCurrentTime;
        bool _desktopShowTooltip;
        PointerEventData _desktopPointerEventData;
        GameObject _desktopPointerTarget;
        bool _desktopPointerOnNestedControl;
        /// <summary>
        /// Set by a click so the tooltip stays away until the pointer leaves; only ResetHover
        /// clears it.
        /// </summary>
        bool _desktopSuppressTooltipUntilExit;

        private void CreateAndShowTooltip()
        {
            if (_isShortcutDifferentForPlatforms)
            {
                _shortcutText = _shortcutTextWindows;
            }

            if (_descriptionText.IsNullOrEmpty())
            {
                return;
            }

            // An existing panel is reused, so repeated taps do not stack panels.
            if (_tooltip == null)
            {
                _tooltip = TooltipPanelController.Create(_isLongForm);
            }

            var descriptionTextToShow = _descriptionText;
            if (JigSingleton<GameManager>.Instance.IsMobile)
            {
                if (!_mobileDescriptionText.IsNullOrEmpty())
                {
                    descriptionTextToShow = _mobileDescriptionText;
                }
            }

            // The shortcut text is passed only on desktop and tablet; every other device category
            // shows just the description.
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop
                || JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Tablet)
            {
                _tooltip.Show(Input.mousePosition, descriptionTextToShow, _shortcutText);
            }
            else
            {
                _tooltip.Show(Input.mousePosition, descriptionTextToShow, "");
            }
        }

        private TooltipPanelController _tooltip;
        Selectable _ownSelectable;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                _desktopPointerEventData = eventData;
                UpdateDesktopHover();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                ResetHover();
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                // A click hides the tooltip and blocks it until the pointer exits, so it does not
                // reappear while the user keeps hovering after clicking.
                _desktopSuppressTooltipUntilExit = true;
                _desktopShowTooltip = false;
                _desktopCurrentTime = 0;

                if (_tooltip)
                {
                    _tooltip.Hide();
                }
            }
            else
            {
                if (_mobileShowOnTap)
                {
                    CreateAndShowTooltip();
                    _mobileDelayFadeStart = Time.time;
                }
            }

            // Because this component handles pointer down and up, the event system delivers those
            // events here rather than to ancestors; forwarding them up the parent hierarchy lets
            // ancestor handlers still react.
            PassToParent(eventData, ExecuteEvents.pointerDownHandler);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            PassToParent(eventData, ExecuteEvents.pointerUpHandler);
        }

        void UpdateDesktopHover()
        {
            if (_desktopPointerEventData == null)
            {
                return;
            }

            var pointerTarget = _desktopPointerEventData.pointerEnter;
            // The nested-control lookup runs only when the hovered object changes, not every
            // frame.
            if (pointerTarget != _desktopPointerTarget)
            {
                _desktopPointerTarget = pointerTarget;
                _desktopPointerOnNestedControl = false;

                if (_ownSelectable != null && pointerTarget != null)
                {
                    var nestedSelectable = pointerTarget.GetComponentInParent<Selectable>();
                    // A Selectable under the pointer that is not this element's own means the
                    // pointer is on a child control, which suppresses this tooltip. Without an own
                    // Selectable the flag stays false and any target counts as inside.
                    _desktopPointerOnNestedControl = nestedSelectable != null
                        && nestedSelectable != _ownSelectable;
                }
            }

            var hoverInside = pointerTarget != null
                && !_desktopPointerOnNestedControl
                && !_desktopSuppressTooltipUntilExit;
            // While the state holds, nothing is reset, so the timer in Update keeps accumulating.
            if (_desktopShowTooltip == hoverInside)
            {
                return;
            }

            _desktopShowTooltip = hoverInside;
            _desktopCurrentTime = 0;

            // Re-entering cancels a running fade so the same panel stays; leaving starts its
            // fade-out and destroy.
            if (_tooltip)
            {
                if (hoverInside)
                {
                    _tooltip.CancelHiding();
                }
                else
                {
                    _tooltip.Hide();
                }
            }
        }

        void ResetHover()
        {
            // Clearing the stored event data stops UpdateDesktopHover until the next enter, and
            // clearing the suppression ends the click block.
            _desktopPointerEventData = null;
            _desktopPointerTarget = null;
            _desktopPointerOnNestedControl = false;
            _desktopSuppressTooltipUntilExit = false;
            _desktopShowTooltip = false;
            _desktopCurrentTime = 0;
            if (_tooltip)
            {
                _tooltip.Hide();
            }
        }

        void PassToParent<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            if (transform.parent != null)
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, functor);
            }
        }

        public void OnDisable()
        {
            // Disabling also drops a pending tap timer and hides any visible panel.
            _mobileDelayFadeStart = -1;
            ResetHover();
        }
    }
}
