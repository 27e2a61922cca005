using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // The knob of a saturation/value square: dragging moves it inside its parent and reports where it is (0..1 each way).
    public class ColorJoystick : MonoBehaviour, IDragHandler
    {
        [SerializeField] private UnityEvent<Vector2> _onDragged = new UnityEvent<Vector2>();
        [SerializeField] private Graphic _knob;

        // The knob shows the colour picked.
        public void SetColor(Color color)
        {
            if (_knob != null) _knob.color = color;
        }

        public void OnDrag(PointerEventData eventData)
        {
            var area = transform.parent as RectTransform;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out var localPoint))
            {
                return;
            }

            var rect = area.rect;
            var normalized = new Vector2(Mathf.InverseLerp(rect.xMin, rect.xMax, localPoint.x), Mathf.InverseLerp(rect.yMin, rect.yMax, localPoint.y));
            transform.localPosition = new Vector2(Mathf.Lerp(rect.xMin, rect.xMax, normalized.x), Mathf.Lerp(rect.yMin, rect.yMax, normalized.y));
            _onDragged.Invoke(normalized);
        }
    }
}
