/*
 * Builds a multiline text input from UI Toolkit parts: a label row with an optional info icon, a
 * container holding an overlay, the text field, an optional trailing icon and a JigScrollbar, and
 * a hint line below. Appearance is driven by USS classes. The State setter swaps the old state's
 * classes out and the new state's classes in. Focus events and the SetError, SetSuccess,
 * ResetState and SetEnabled helpers all go through that setter. Text edits flow from the inner
 * field's change event into the placeholder class and then out through OnValueChanged.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace QuanoRen.UIToolkit
{
    [UxmlElement]
    public partial class JigTextArea : VisualElement
    {
        // ── USS class names ───────────────────────────────────────────────
        const string USS_BASE         = "jig-text-area";
        const string USS_LABEL_ROW    = "jig-text-area__label-row";
        const string USS_LABEL        = "jig-text-area__label";
        const string USS_INFO_ICON    = "jig-text-area__info-icon";
        const string USS_CONTAINER    = "jig-text-area__container";
        const string USS_OVERLAY      = "jig-text-area__overlay";
        const string USS_INPUT        = "jig-text-area__input";
        const string USS_ICON         = "jig-text-area__icon";
        const string USS_HINT         = "jig-text-area__hint";
        const string USS_ACTIVE       = "jig-text-area--active";
        const string USS_SUCCESS      = "jig-text-area--success";
        const string USS_ERROR        = "jig-text-area--error";
        const string USS_DISABLED     = "jig-text-area--disabled";
        /// <summary>
        /// Toggled on the inner text field, not on the root, whenever the field's value is null or
        /// empty.
        /// </summary>
        const string USS_PLACEHOLDER  = "jig-text-area--showing-placeholder";

        // ── Child elements ────────────────────────────────────────────────
        readonly VisualElement _labelRow;
        readonly Label         _label;
        readonly VisualElement _infoIcon;
        readonly VisualElement _container;
        readonly JigOverlay    _overlay;
        readonly TextField     _textField;
        readonly VisualElement _icon;
        readonly Label         _hintLabel;

        // ── State ─────────────────────────────────────────────────────────
        TextAreaState _state;
        bool _infoOnLabel;
        bool _showIcon;

        // ── Events ────────────────────────────────────────────────────────
        public event Action<string> OnValueChanged;

        // ── Constructor ───────────────────────────────────────────────────
        public JigTextArea()
        {
            AddToClassList(USS_BASE);

            // Label row
            _labelRow = new VisualElement();
            _labelRow.AddToClassList(USS_LABEL_ROW);
            Add(_labelRow);

            // The label starts as "Label" with its row visible until LabelText is assigned; an
            // empty LabelText hides the whole row, info icon included.
            _label = new Label("Label");
            _label.AddToClassList(USS_LABEL);
            _label.AddToClassList("text-body-small");
            _labelRow.Add(_label);

            _infoIcon = new VisualElement();
            _infoIcon.AddToClassList(USS_INFO_ICON);
            _infoIcon.style.display = DisplayStyle.None;
            _labelRow.Add(_infoIcon);

            // Container
            _container = new VisualElement();
            _container.AddToClassList(USS_CONTAINER);
            Add(_container);

            _overlay = new JigOverlay(USS_OVERLAY);
            _container.Add(_overlay);

            // Multiline with an automatic vertical scroller; the ScrollView lookup below runs
            // after this and adds a JigScrollbar only if the field contains one.
            _textField = new TextField { multiline = true };
            _textField.verticalScrollerVisibility = ScrollerVisibility.Auto;
            _textField.AddToClassList(USS_INPUT);
            _textField.AddToClassList("text-body");
            _container.Add(_textField);

            _icon = new VisualElement();
            _icon.AddToClassList(USS_ICON);
            _icon.style.display = DisplayStyle.None;
            _container.Add(_icon);

            var scrollView = _textField.Q<ScrollView>();
            if (scrollView != null)
                _container.Add(new JigScrollbar(scrollView));

            // Hint
            _hintLabel = new Label();
            _hintLabel.AddToClassList(USS_HINT);
            _hintLabel.AddToClassList("text-body-small");
            _hintLabel.style.display = DisplayStyle.None;
            Add(_hintLabel);

            // Events
            _textField.RegisterValueChangedCallback(OnTextFieldValueChanged);
            _textField.RegisterCallback<FocusInEvent>(OnFocusIn);
            _textField.RegisterCallback<FocusOutEvent>(OnFocusOut);

            // Sets the placeholder class for the initial empty value, because no change event has
            // fired yet.
            UpdatePlaceholderClass();
        }

        // ── UXML-exposed properties ───────────────────────────────────────
        [UxmlAttribute]
        public string LabelText
        {
            get => _label.text;
            set
            {
                _label.text = value;
                _labelRow.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        [UxmlAttribute]
        public string Placeholder
        {
            get => _textField.textEdition.placeholder;
            set => _textField.textEdition.placeholder = value;
        }

        [UxmlAttribute]
        public string Value
        {
            get => _textField.value;
            set
            {
                // Moves the caret to the end with no selection, and a null value counts as length
                // 0: setting "abc" puts both cursorIndex and selectIndex at 3. The placeholder
                // class and OnValueChanged are updated through the inner field's change callback,
                // not here.
                _textField.value = value;
                int len = value?.Length ?? 0;
                _textField.cursorIndex = len;
                _textField.selectIndex = len;
            }
        }

        [UxmlAttribute]
        public string Hint
        {
            get => _hintLabel.text;
            set
            {
                _hintLabel.text = value;
                // Empty or null text hides the hint, so SetSuccess with its default message shows
                // no hint line.
                _hintLabel.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        [UxmlAttribute]
        public bool InfoOnLabel
        {
            get => _infoOnLabel;
            set
            {
                _infoOnLabel = value;
                _infoIcon.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        [UxmlAttribute]
        public bool ShowIcon
        {
            get => _showIcon;
            set
            {
                _showIcon = value;
                // Visibility is separate from TrailingIcon: assigning an image does not show the
                // icon unless ShowIcon is true.
                _icon.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>The trailing icon.</summary>
        public VectorImage TrailingIcon
        {
            // Reads the inline style only, so an image applied from a stylesheet is not returned
            // here.
            get => _icon.style.backgroundImage.value.vectorImage;
            set => _icon.style.backgroundImage = value == null
                ? StyleKeyword.Null
                : new StyleBackground(value);
        }

        [UxmlAttribute]
        public TextAreaState State
        {
            get => _state;
            set
            {
                // Returning on an unchanged value avoids re-adding classes. The old state's
                // classes are removed before the new ones are added. Normal has no class of its
                // own, so moving to Normal only clears.
                if (_state == value) return;
                RemoveStateClass(_state);
                _state = value;
                AddStateClass(_state);
            }
        }

        // ── Event handlers ────────────────────────────────────────────────
        void OnTextFieldValueChanged(ChangeEvent<string> evt)
        {
            // Refreshes the empty-value class first, then forwards the new text to OnValueChanged
            // subscribers.
            UpdatePlaceholderClass();
            OnValueChanged?.Invoke(evt.newValue);
        }

        void UpdatePlaceholderClass()
        {
            _textField.EnableInClassList(USS_PLACEHOLDER, string.IsNullOrEmpty(_textField.value));
        }

        void OnFocusIn(FocusInEvent evt)
        {
            // Focus moves any state except Disabled to Active, so a Success or Error state is
            // replaced while the field has focus.
            if (_state != TextAreaState.Disabled)
                State = TextAreaState.Active;
        }

        void OnFocusOut(FocusOutEvent evt)
        {
            // Only Active falls back to Normal on blur, so an Error shown before focus is not
            // restored, while a state set during focus, such as Error, survives the blur.
            if (_state == TextAreaState.Active)
                State = TextAreaState.Normal;
        }

        // ── State class helpers ───────────────────────────────────────────
        void RemoveStateClass(TextAreaState state)
        {
            // Success and Error are marked on both the container and the hint label, Active and
            // Disabled only on the container. Normal, or any other value, matches no case and
            // changes nothing.
            switch (state)
            {
                case TextAreaState.Active:
                    _container.RemoveFromClassList(USS_ACTIVE);
                    break;
                case TextAreaState.Success:
                    _container.RemoveFromClassList(USS_SUCCESS);
                    _hintLabel.RemoveFromClassList(USS_SUCCESS);
                    break;
                case TextAreaState.Error:
                    _container.RemoveFromClassList(USS_ERROR);
                    _hintLabel.RemoveFromClassList(USS_ERROR);
                    break;
                case TextAreaState.Disabled:
                    _container.RemoveFromClassList(USS_DISABLED);
                    break;
            }
        }

        void AddStateClass(TextAreaState state)
        {
            switch (state)
            {
                case TextAreaState.Active:
                    _container.AddToClassList(USS_ACTIVE);
                    break;
                case TextAreaState.Success:
                    _container.AddToClassList(USS_SUCCESS);
                    _hintLabel.AddToClassList(USS_SUCCESS);
                    break;
                case TextAreaState.Error:
                    _container.AddToClassList(USS_ERROR);
                    _hintLabel.AddToClassList(USS_ERROR);
                    break;
                case TextAreaState.Disabled:
                    _container.AddToClassList(USS_DISABLED);
                    break;
            }
        }

        // ── Convenience methods ───────────────────────────────────────────
        public void SetError(string message) { State = TextAreaState.Error; Hint = message; }
        public void SetSuccess(string message = "") { State = TextAreaState.Success; Hint = message; }
        /// <summary>
        /// Clears state classes only; the hint text stays as it was.
        /// </summary>
        public void ResetState() { State = TextAreaState.Normal; }

        /// <summary>
        /// Hides VisualElement.SetEnabled rather than overriding it, so a call through a
        /// VisualElement reference skips the inner field and the state change. Re-enabling always
        /// lands on Normal, dropping any earlier Success or Error.
        /// </summary>
        public new void SetEnabled(bool enabled)
        {
            base.SetEnabled(enabled);
            _textField.SetEnabled(enabled);
            State = enabled ? TextAreaState.Normal : TextAreaState.Disabled;
        }

        public void Focus() => _textField.Focus();
    }
}
