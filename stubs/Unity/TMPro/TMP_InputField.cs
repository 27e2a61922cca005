// Stand-in for TextMeshPro's input field: setting `text` mirrors it into its text component and raises
// onValueChanged; ending the edit (the runner's `type`) raises onEndEdit and onSubmit. As TextMeshPro's own input
// field object is made, one with no text component holds a "Text" child that shows its text.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        // Checks each character typed: returns the character to add, or '\0' to drop it.
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] string m_Text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; Mirror(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; Mirror(); } }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        // No on-screen keyboard opens on this host.
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public int caretPosition { get; set; }
        public OnValidateInput onValidateInput { get; set; }

        // The font size of its text and placeholder.
        public float pointSize
        {
            get => m_TextComponent != null ? m_TextComponent.fontSize : 0f;
            set
            {
                if (m_TextComponent != null) m_TextComponent.fontSize = value;
                if (m_Placeholder is TMP_Text placeholderText) placeholderText.fontSize = value;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TextComponent != null) return;
            m_TextComponent = TextMeshProUGUI.AddChild(transform, "Text");
            Mirror();
        }

        public void SetGlobalPointSize(float pointSize) => this.pointSize = pointSize;

        // Puts the caret back at the start of the text.
        public void ResetCaret() => caretPosition = 0;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            Mirror();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        void Mirror()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (isFocused || !IsInteractable()) return;
            isFocused = true;
            onSelect.Invoke(m_Text);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }

        // What typing a text and pressing Enter does.
        internal void Type(string value)
        {
            ActivateInputField();
            if (onValidateInput != null && value != null)
            {
                string typed = "";
                foreach (char c in value)
                {
                    char added = onValidateInput(typed, typed.Length, c);
                    if (added != '\0') typed += added;
                }
                value = typed;
            }
            text = value;
            // Enter is down while the field takes it, for listeners that ask Input about it.
            Input.PressNow(KeyCode.Return, () =>
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            });
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (isFocused) DeactivateInputField();
            else ActivateInputField();
        }
    }
}
