using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    public class UIToolkitStandIn : MonoBehaviour
    {
        // arbitrary panel-space pixels for converting x/y independently (the panel can be non-uniform)
        private const float SAMPLE_PIXELS = 100f;

        private RectTransform _rect;
        private Canvas _canvas;
        private VisualElement _target;
        private Action _click;

        public static UIToolkitStandIn Create(string name, VisualElement target, Transform canvasParent,
            Action click = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(canvasParent, false);
            var standIn = go.AddComponent<UIToolkitStandIn>();
            var canvas = canvasParent.GetComponentInParent<Canvas>();
            standIn._rect = (RectTransform)go.transform;
            standIn._canvas = canvas != null ? canvas.rootCanvas : null;
            standIn._target = target;
            standIn._click = click;
            // anchored at the canvas centre; Follow() places it at the element's screen rect
            standIn._rect.anchorMin = standIn._rect.anchorMax = new Vector2(0.5f, 0.5f);
            standIn._rect.pivot = new Vector2(0.5f, 0.5f);
            standIn.Follow();
            return standIn;
        }

        public void Click() => _click?.Invoke();

        /// <summary>Whether the screen point is over the element.</summary>
        public bool ContainsScreenPoint(Vector2 screenPoint)
        {
            return TryGetScreenRect(out var rect) && rect.Contains(screenPoint);
        }

        private void LateUpdate()
        {
            Follow();
        }

        private void Follow()
        {
            if (_rect == null || !TryGetScreenRect(out var rect)) return;

            var scaleFactor = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            _rect.position = rect.center;
            _rect.sizeDelta = rect.size / scaleFactor;
        }

        // panel-space worldBound -> Device.Screen rect (bottom-left origin, the GraphicRaycaster's)
        private bool TryGetScreenRect(out Rect screenRect)
        {
            screenRect = default;
            var panel = _target?.panel;
            if (panel == null) return false;

            if (_target.resolvedStyle.visibility == Visibility.Hidden) return false;

            var bound = _target.worldBound;
            if (float.IsNaN(bound.width) || bound.width <= 0f) return false;

            // element -> panel space is linear, so map px/py/0 and px/py/SAMPLE and convert
            // the deltas separately against the centre offset (the panel can be non-uniform)
            var offset = RuntimePanelUtils.ScreenToPanel(panel, Vector2.zero);
            var pixelExtent = RuntimePanelUtils.ScreenToPanel(panel, Vector2.one * SAMPLE_PIXELS) - offset;
            if (pixelExtent.x <= 0f || pixelExtent.y <= 0f) return false;

            var screenPerPanel = new Vector2(SAMPLE_PIXELS / pixelExtent.x, SAMPLE_PIXELS / pixelExtent.y);
            var topLeft = Vector2.Scale(bound.min - offset, screenPerPanel);
            var size = Vector2.Scale(bound.size, screenPerPanel);
            screenRect = new Rect(topLeft.x, UnityEngine.Device.Screen.height - topLeft.y - size.y, size.x, size.y);
            return true;
        }
    }
}
