// Stand-in for UI Toolkit's controls: text elements, Button (clicked on a click), fields with a value and
// ChangeEvent, TextField (typed characters go in at the cursor unless a callback stopped the key event;
// a delayed field reports on Enter or when it loses focus) and ScrollView (content, viewport, scroll offset
// clamped to what the content overflows).
using System;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (m_Text == (value ?? string.Empty)) return;
                m_Text = value ?? string.Empty;
                MarkDirtyRepaint();
            }
        }

        public bool enableRichText { get; set; } = true;
        public bool displayTooltipWhenElided { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        internal override void HandleDefault(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;
        readonly Label m_Label = new Label();

        protected BaseField(string label)
        {
            focusable = true;
            m_Label.style.display = string.IsNullOrEmpty(label) ? DisplayStyle.None : DisplayStyle.Flex;
            m_Label.text = label;
            hierarchy.Add(m_Label);
        }

        public Label labelElement => m_Label;

        public string label
        {
            get => m_Label.text;
            set
            {
                m_Label.text = value;
                m_Label.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (Equals(m_Value, value)) return;
                TValueType previous = m_Value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using (ChangeEvent<TValueType> evt = ChangeEvent<TValueType>.GetPooled(previous, m_Value)) SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
            MarkDirtyRepaint();
        }
    }

    // A check box: a click flips its value.
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }

        public string text { get; set; }

        internal override void HandleDefault(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy) value = !value;
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool isReadOnly { get; set; }
        int maxLength { get; set; }
        bool isDelayed { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        readonly ScrollView m_ScrollView = new ScrollView(ScrollViewMode.Vertical);
        string m_Committed;

        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            hierarchy.Add(m_ScrollView);
            SetValueWithoutNotify(string.Empty);
        }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(label)
        {
            this.maxLength = maxLength;
            this.multiline = multiline;
        }

        public bool multiline { get; set; }
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        public string placeholder { get; set; } = string.Empty;
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public ITextEdition textEdition => this;
        public string text => value;

        public ScrollerVisibility verticalScrollerVisibility
        {
            get => m_ScrollView.verticalScrollerVisibility;
            set => m_ScrollView.verticalScrollerVisibility = value;
        }

        public override string value
        {
            get => base.value;
            set => base.value = Clip(value);
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(Clip(newValue));
            m_Committed = base.value;
            int length = base.value.Length;
            cursorIndex = Math.Min(cursorIndex, length);
            selectIndex = Math.Min(selectIndex, length);
        }

        string Clip(string s)
        {
            s ??= string.Empty;
            return maxLength >= 0 && s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = value.Length;
        }

        internal override void HandleDefault(EventBase evt)
        {
            if (evt.target != this) return;
            switch (evt)
            {
                case KeyDownEvent key when !isReadOnly:
                    if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter || (!multiline && key.character == '\n'))
                    {
                        Commit();
                        return;
                    }
                    if (key.keyCode == KeyCode.Backspace) Edit(null, back: true);
                    else if (key.character != 0 && (!char.IsControl(key.character) || (multiline && key.character == '\n'))) Edit(key.character.ToString(), back: false);
                    break;
                case BlurEvent _:
                    Commit();
                    break;
            }
        }

        void Edit(string insert, bool back)
        {
            string text = m_Pending ?? value;
            int start = Mathf.Clamp(Math.Min(cursorIndex, selectIndex), 0, text.Length);
            int end = Mathf.Clamp(Math.Max(cursorIndex, selectIndex), start, text.Length);
            if (back && start == end && start > 0) start--;
            string next = Clip(text.Remove(start, end - start).Insert(start, insert ?? string.Empty));
            cursorIndex = selectIndex = Math.Min(start + (insert?.Length ?? 0), next.Length);
            if (isDelayed) m_Pending = next;
            else value = next;
        }

        string m_Pending;

        void Commit()
        {
            if (m_Pending == null) return;
            string next = m_Pending;
            m_Pending = null;
            value = next;
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public class Scroller : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public float value { get; set; }
    }

    public class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }

        readonly VisualElement m_Viewport = new VisualElement { name = "unity-content-viewport" };
        readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };
        Vector2 m_ScrollOffset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            m_Viewport.hierarchy.Add(m_Content);
            hierarchy.Add(m_Viewport);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            verticalScroller.style.display = DisplayStyle.None;
            horizontalScroller.style.display = DisplayStyle.None;
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
        }

        public ScrollViewMode mode { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public VisualElement contentViewport => m_Viewport;
        public override VisualElement contentContainer => m_Content;

        public Vector2 scrollOffset
        {
            get => m_ScrollOffset;
            set
            {
                m_ScrollOffset = new Vector2(Mathf.Clamp(value.x, 0f, horizontalScroller.highValue), Mathf.Clamp(value.y, 0f, verticalScroller.highValue));
                verticalScroller.value = m_ScrollOffset.y;
                horizontalScroller.value = m_ScrollOffset.x;
                m_Content.m_ContentShift = -m_ScrollOffset;
            }
        }

        // After layout: how far the content overflows the viewport.
        internal void UpdateScrollers()
        {
            verticalScroller.highValue = Mathf.Max(0f, m_Content.layout.height - m_Viewport.layout.height);
            horizontalScroller.highValue = Mathf.Max(0f, m_Content.layout.width - m_Viewport.layout.width);
            scrollOffset = m_ScrollOffset;
        }
    }
}
