using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // A panel that keeps its size to what its content asks for: while enabled, each change of the content's preferred
    // size goes through OnResizeEvent, which sizes the panel (subclasses may change the size first).
    public class JigResizingPanel : MonoBehaviour
    {
        [SerializeField] private RectTransform _content;

        private Vector2 _lastContentSize = new Vector2(-1f, -1f);

        protected RectTransform RectTransform => (RectTransform)transform;

        protected virtual void OnEnable()
        {
            _lastContentSize = new Vector2(-1f, -1f);
            CheckSize();
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void LateUpdate() => CheckSize();

        void CheckSize()
        {
            var content = _content != null ? _content : RectTransform;
            var size = new Vector2(LayoutUtility.GetPreferredWidth(content), LayoutUtility.GetPreferredHeight(content));
            if (size.x <= 0f) size.x = RectTransform.sizeDelta.x;
            if (size.y <= 0f) size.y = RectTransform.sizeDelta.y;
            if (size == _lastContentSize) return;
            _lastContentSize = size;
            OnResizeEvent(size);
        }

        protected virtual void OnResizeEvent(Vector2 size)
        {
            RectTransform.sizeDelta = size;
        }
    }
}
