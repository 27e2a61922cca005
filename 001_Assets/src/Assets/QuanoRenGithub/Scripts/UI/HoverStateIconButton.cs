/*
 * Widens an icon RectTransform to a set width and fades in extra graphics while the pointer is
 * over it, then shrinks it back and fades them out on exit, all with DOTween. Awake fixes the
 * horizontal pivot so growth stays on one side: LEFT pins the left edge (pivot x 0), RIGHT pins
 * the right edge, and BOTH keeps the centre. A click raises the serialized event and sets a
 * CLICKED state in which both hover handlers do nothing until ResetState is called.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
///     This component allows us to expand/collapse the icon and show the text based on the icon being hovered over.
///     If the pivot is set to Right/Left only that direction is affected.  Pivot BOTH affects both directions based upon
///     the _expanedWidth setting
/// </summary>
namespace QuanoRen.UI
{
    public class HoverStateIconButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public enum HSI_Direction
        {
            LEFT,
            RIGHT,
            BOTH
        }

        /// <summary>
        /// CLICKED makes both hover handlers return early, freezing the icon at whatever size it
        /// had when clicked.
        /// </summary>
        private enum HSI_State
        {
            ICON,
            EXPANDED,
            CLICKED
        }

        [SerializeField] private RectTransform _iconRect;
        [SerializeField] private HSI_Direction _expandDirection;
        [Space]
        [SerializeField] private Graphic[] _hoverGraphics;
        [SerializeField] private float _expandedWidth = 300.0f;
        [SerializeField] private float _hoverTweenTime = 0.5f;
        [Space]
        [SerializeField] private UnityEvent _onClickEvent;

        private HSI_State _currentState = HSI_State.ICON;
        /// <summary>
        /// Collapsed width, captured once in Awake and restored on pointer exit.
        /// </summary>
        private float _iconWidth;

        private void Awake()
        {
            // The vertical pivot is kept so only the horizontal anchoring changes.
            var prevVertPivotPoint = _iconRect.pivot.y;
            switch (_expandDirection)
            {
                case HSI_Direction.LEFT:
                    _iconRect.pivot = new Vector2(0.0f, prevVertPivotPoint);
                    break;
                case HSI_Direction.RIGHT:
                    _iconRect.pivot = new Vector2(1.0f, prevVertPivotPoint);
                    break;
                // BOTH, or any other value, centres the pivot so the extra width is split evenly
                // between the two sides.
                default:
                    _iconRect.pivot = new Vector2(0.5f, prevVertPivotPoint);
                    break;
            }

            // Read after the pivot change, which does not alter sizeDelta, so this is the width
            // authored in the layout.
            _iconWidth = _iconRect.sizeDelta.x;

            foreach (var hoverGraphic in _hoverGraphics)
            {
                // A zero-length fade hides the graphics at start so they appear only on hover.
                hoverGraphic.DOFade(0.0f, 0.0f);
            }
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            if (_currentState == HSI_State.CLICKED)
            {
                return;
            }
            
            // Height comes from the current sizeDelta, and the tween starts from the current
            // width, so re-entering mid-collapse carries on from there.
            _iconRect.DOSizeDelta(new Vector2(_expandedWidth, _iconRect.sizeDelta.y), _hoverTweenTime);
            foreach (var hoverGraphic in _hoverGraphics)
            {
                hoverGraphic.DOFade(1.0f, _hoverTweenTime);
            }

            _currentState = HSI_State.EXPANDED;
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            if (_currentState == HSI_State.CLICKED)
            {
                return;
            }
            
            _iconRect.DOSizeDelta(new Vector2(_iconWidth, _iconRect.sizeDelta.y), _hoverTweenTime);
            foreach (var hoverGraphic in _hoverGraphics)
            {
                hoverGraphic.DOFade(0.0f, _hoverTweenTime);
            }

            _currentState = HSI_State.ICON;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            _onClickEvent?.Invoke();
            // Nothing collapses the icon here, so it stays expanded if it was clicked while
            // hovered.
            _currentState = HSI_State.CLICKED;
        }

        public void ResetState()
        {
            // Only the state changes; the size and fades update on the next pointer enter or exit.
            _currentState = HSI_State.ICON;
        }
    }
}
