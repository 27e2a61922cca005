// Stand-in for uGUI's Scrollbar and legacy InputField: they keep their values and raise their events.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            input = Mathf.Clamp01(input);
            if (numberOfSteps > 1) input = Mathf.Round(input * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (m_Value == input) return;
            m_Value = input;
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] Text m_TextComponent;
        [SerializeField] string m_Text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public bool isFocused { get; private set; }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            if (m_TextComponent != null) m_TextComponent.text = value;
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        public void ActivateInputField() => isFocused = IsInteractable();

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }
    }
}
