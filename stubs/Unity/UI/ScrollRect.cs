// Stand-in for uGUI's ScrollRect: its content and viewport, and a normalized scroll position that raises onValueChanged.
// Its scrollbars follow the position and move it; a drag moves it by the pointer's travel over the content's overflow.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [SerializeField] Scrollbar m_HorizontalScrollbar;
        [SerializeField] Scrollbar m_VerticalScrollbar;

        Vector2 m_NormalizedPosition = new Vector2(0f, 1f);

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get; set; }
        public bool isDragging { get; private set; }

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set
            {
                m_HorizontalScrollbar?.onValueChanged.RemoveListener(SetHorizontalFromScrollbar);
                m_HorizontalScrollbar = value;
                if (value == null) return;
                value.SetValueWithoutNotify(m_NormalizedPosition.x);
                value.onValueChanged.AddListener(SetHorizontalFromScrollbar);
            }
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                m_VerticalScrollbar?.onValueChanged.RemoveListener(SetVerticalFromScrollbar);
                m_VerticalScrollbar = value;
                if (value == null) return;
                value.SetValueWithoutNotify(m_NormalizedPosition.y);
                value.onValueChanged.AddListener(SetVerticalFromScrollbar);
            }
        }

        protected override void Awake()
        {
            base.Awake();
            horizontalScrollbar = m_HorizontalScrollbar;
            verticalScrollbar = m_VerticalScrollbar;
        }

        void SetHorizontalFromScrollbar(float value) => horizontalNormalizedPosition = value;
        void SetVerticalFromScrollbar(float value) => verticalNormalizedPosition = value;

        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set
            {
                value = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (value == m_NormalizedPosition) return;
                m_NormalizedPosition = value;
                m_HorizontalScrollbar?.SetValueWithoutNotify(value.x);
                m_VerticalScrollbar?.SetValueWithoutNotify(value.y);
                m_OnValueChanged.Invoke(value);
            }
        }

        public float horizontalNormalizedPosition { get => m_NormalizedPosition.x; set => normalizedPosition = new Vector2(value, m_NormalizedPosition.y); }
        public float verticalNormalizedPosition { get => m_NormalizedPosition.y; set => normalizedPosition = new Vector2(m_NormalizedPosition.x, value); }

        public void StopMovement() => velocity = Vector2.zero;

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            isDragging = true;
            velocity = Vector2.zero;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!isDragging) return;
            Vector2 overflow = Overflow;
            Vector2 position = m_NormalizedPosition;
            if (horizontal && overflow.x > 0f) position.x -= eventData.delta.x / overflow.x;
            if (vertical && overflow.y > 0f) position.y -= eventData.delta.y / overflow.y;
            normalizedPosition = position;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isDragging = false;
        }

        // How much larger the content is than the viewport.
        Vector2 Overflow
        {
            get
            {
                if (m_Content == null) return Vector2.zero;
                RectTransform view = m_Viewport != null ? m_Viewport : transform as RectTransform;
                Vector2 viewSize = view != null ? view.rect.size : Vector2.zero;
                return m_Content.rect.size - viewSize;
            }
        }
    }
}
