/*
 * A UI Toolkit element that wraps an inner TextField with a label row, an input container
 * (overlay, property label, text input, trailing icon) and a hint row, and drives their USS
 * modifier classes from one state value. Events from the inner field flow into handlers that
 * update the placeholder class, raise OnValueChanged, may re-validate, filter typed characters and
 * handle Enter. Validate, SetError, SetSuccess, ResetState and SetEnabled change appearance only
 * through the private State setter, and all but SetEnabled also rewrite the hint text. Focus-in
 * sets Focused unless Disabled, and focus-out returns Focused to Normal before any focus-lost
 * validation.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit {
    [UxmlElement]
    public partial class JigTextField : VisualElement {
        #region USS

        private const string USS_BASE = "jig-text-field";

        private const string USS_LABEL_ROW           = "jig-text-field__label-row";
        private const string USS_LABEL               = "jig-text-field__label";
        private const string USS_INFO_ICON           = "jig-text-field__info-icon";
        private const string USS_CONTAINER           = "jig-text-field__container";
        private const string USS_OVERLAY             = "jig-text-field__overlay";
        private const string USS_PROPERTY            = "jig-text-field__property";
        private const string USS_INPUT               = "jig-text-field__input";
        private const string USS_ICON                = "jig-text-field__icon";
        private const string USS_HINT_ROW            = "jig-text-field__hint-row";
        private const string USS_HINT_ICON           = "jig-text-field__hint-icon";
        private const string USS_HINT                = "jig-text-field__hint";
        /// <summary>
        /// The focused, success, error and disabled modifiers go on _container, with success and
        /// error also on _hintLabel; the placeholder modifier goes on the inner _textField while
        /// its value is empty.
        /// </summary>
        private const string USS_FOCUSED             = "jig-text-field--focused";
        private const string USS_SUCCESS             = "jig-text-field--success";
        private const string USS_ERROR               = "jig-text-field--error";
        private const string USS_DISABLED            = "jig-text-field--disabled";
        private const string USS_PLACEHOLDER      = "jig-text-field--showing-placeholder";

        #endregion

        #region Visual Tree Children (Read-only)

        private readonly VisualElement _labelRow;
        private readonly Label _label;
        private readonly VisualElement _infoIcon;

        private readonly VisualElement _container;
        private readonly JigOverlay _overlay;
        private readonly Label _propertyLabel;
        private readonly TextField _textField;
        private readonly VisualElement _icon;

        private readonly VisualElement _hintRow;
        private readonly VisualElement _hintIcon;
        private readonly Label _hintLabel;

        #endregion


        #region Backing Fields

        /// <summary>
        /// Changed only through the State setter so the modifier classes stay in step; the
        /// constructor adds no state class for its initial value.
        /// </summary>
        private TextFieldState _state;
        /// <summary>
        /// Restored as the hint by a successful Validate and by ResetState; it stays null until
        /// SetBaseHint runs, and a null hint hides the hint row.
        /// </summary>
        private string _baseHint;
        private bool _isRequired;
        private bool _validateOnValueChanged;
        private bool _validateOnFocusLost;
        private bool _infoOnLabel;
        private bool _showIcon;
        private bool _showProperty;

        #endregion

        #region Events

        /// <summary>
        /// Raised from the inner field's change callback, so the Value setter can raise it but
        /// SetValueWithoutNotify does not.
        /// </summary>
        public event Action<string>                 OnValueChanged;
        public event Action<TextFieldValidationResult> OnValidated;
        /// <summary>
        /// Raised for Return or KeypadEnter whatever EndEditOnSubmit is set to.
        /// </summary>
        public event Action                            OnSubmit;
        /// <summary>
        /// Raised on every focus-out of this element, after any focus-lost validation, so listeners
        /// see the updated IsValid.
        /// </summary>
        public event Action                            OnEditEnded;

        #endregion

        #region Public API — Behavior

        /// <summary>
        /// When true, Enter and newline keydowns are stopped, and Enter also blurs the focused
        /// child.
        /// </summary>
        public bool EndEditOnSubmit { get; set; }

        /// <summary>
        /// Receives (currentText, cursorIndex, addedChar) and returns the
        /// character actually inserted — return 0 to block the keystroke.
        /// </summary>
        public Func<string, int, char, char> ValidateInput { get; set; }

        /// <summary>
        /// Returns the added character when the resulting text would be a
        /// valid decimal (positive, negative, or fractional) number, or 0
        /// to block. A leading '-' is only accepted at the start of the
        /// text, ensuring the minus sign can never appear in the middle.
        /// </summary>
        public static char DecimalInput(string text, int charIndex, char addedChar) {
            // Here text is the text left after the selection is removed. Typing '-' at index 0 of
            // "12" returns '-'; at index 1, or when a '-' is already there, the
            // ValidateDecimalInput extension decides.
            if (addedChar == '-' && charIndex == 0 && !text.Contains('-'))
                return addedChar;

            return text.ValidateDecimalInput(addedChar);
        }

        #endregion

        #region Public API — Value

        public string Value {
            get => _textField?.value ?? String.Empty;
            set {
                if (_textField == null) return;
                _textField.value     = value;
                // A null value gives index 0; setting caret and selection to the same end index
                // collapses any selection after the new text.
                var index            = value?.Length ?? 0;
                _textField.cursorIndex  = index;
                _textField.selectIndex  = index;
            }
        }

        /// <summary>
        /// Sets the text field value without firing the OnValueChanged event.
        /// Useful for bidirectional data binding where the source of truth drives the text.
        /// </summary>
        public void SetValueWithoutNotify(string value) {
            if (_textField == null) return;
            // No ChangeEvent fires here, so OnTextFieldValueChanged does not run and the
            // placeholder class must be refreshed by hand.
            _textField.SetValueWithoutNotify(value);
            UpdatePlaceholderClass();
        }

        #endregion

        #region Public API — Content

        public string LabelText {
            get => _label?.text ?? String.Empty;
            set {
                if (_label == null) return;
                _label.text         = value;
                // The info icon is a child of this row, so an empty label hides it even when
                // InfoOnLabel is true.
                _labelRow.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public string Placeholder {
            get => _textField?.textEdition.placeholder ?? String.Empty;
            set {
                if (_textField != null) _textField.textEdition.placeholder = value;
            }
        }

        public string Hint {
            get => _hintLabel?.text ?? String.Empty;
            set {
                if (_hintLabel == null) return;
                _hintLabel.text         = value;
                // The error hint icon sits inside this row, so Error with an empty message shows
                // neither the message nor the icon.
                _hintRow.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public bool InfoOnLabel {
            get => _infoOnLabel;
            set {
                _infoOnLabel          = value;
                _infoIcon.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        public bool ShowIcon {
            get => _showIcon;
            set {
                _showIcon          = value;
                _icon.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        public VectorImage TrailingIcon {
            // Reads the inline style only; an icon set through a stylesheet is not returned.
            get => _icon.style.backgroundImage.value.vectorImage;
            // Assigning null sets the Null keyword, which clears the inline background so the
            // stylesheet's value applies again.
            set => _icon.style.backgroundImage =
                value == null ? new StyleBackground(StyleKeyword.Null) : new StyleBackground(value);
        }

        public bool ShowProperty {
            get => _showProperty;
            set {
                _showProperty                              = value;
                _propertyLabel.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }


        /// <summary>
        /// Text is kept even while hidden; it shows only when ShowProperty is true.
        /// </summary>
        public string PropertyText {
            get => _propertyLabel.text;
            set => _propertyLabel.text = value;
        }

        #endregion

        #region Public API — Validation

        public bool IsRequired {
            get => _isRequired;
            set => _isRequired = value;
        }

        public bool ValidateOnValueChanged {
            get => _validateOnValueChanged;
            set => _validateOnValueChanged = value;
        }

        public bool ValidateOnFocusLost {
            get => _validateOnFocusLost;
            set => _validateOnFocusLost = value;
        }

        /// <summary>
        /// Returns true when the last call to Validate() succeeded.
        /// Reset to true by ResetState().
        /// </summary>
        public bool IsValid { get; private set; } = true;

        #endregion

        #region State

        /// <summary>
        /// Assign this a function that receives the current field value
        /// and returns a <see cref="TextFieldValidationResult"/>.
        /// Called by <see cref="Validate"/>.
        /// </summary>
        public Func<string, TextFieldValidationResult> ValidationLogic;

        /// <summary>
        /// Equal values are ignored; otherwise the old state's classes are removed before the new
        /// ones are added, so at most one state's classes are present.
        /// </summary>
        public TextFieldState State {
            get => _state;
            private set {
                if (_state == value) return;

                RemoveStateClass(_state);
                _state = value;
                AddStateClass(_state);
            }
        }

        #endregion


        /// <summary>
        /// VisualElement.SetEnabled is not virtual, so this method hides it and runs only through a
        /// JigTextField reference. Enabling always yields Normal, dropping Error or Success
        /// classes, while the hint text stays as it was.
        /// </summary>
        public void SetEnabled(bool enabled) {
            base.SetEnabled(enabled);
            _textField.SetEnabled(enabled);
            State = enabled
                ? TextFieldState.Normal
                : TextFieldState.Disabled;
        }

        /// <summary>
        /// FocusInEvent and FocusOutEvent bubble, so focusing the inner field reaches the OnFocusIn
        /// handler on this element.
        /// </summary>
        public void Focus() {
            _textField?.Focus();
        }


        // ======================================================================
        // Constructor
        // ======================================================================

        #region Constructor

        public JigTextField() {
            // Children are added in the order label row, container, hint row, so that order sets
            // the layout; the optional parts start hidden.
            AddToClassList(USS_BASE);

            _labelRow = new VisualElement();
            _labelRow.AddToClassList(USS_LABEL_ROW);
            _labelRow.style.display = DisplayStyle.None;
            Add(_labelRow);

            _label = new Label();
            _label.AddToClassList(USS_LABEL);
            _label.AddToClassList("text-body-small");
            _labelRow.Add(_label);

            _infoIcon = new VisualElement();
            _infoIcon.AddToClassList(USS_INFO_ICON);
            _infoIcon.style.display = DisplayStyle.None;
            _labelRow.Add(_infoIcon);

            _container = new VisualElement();
            _container.AddToClassList(USS_CONTAINER);
            Add(_container);

            _overlay = new JigOverlay(USS_OVERLAY);
            _container.Add(_overlay);

            _propertyLabel = new Label();
            _propertyLabel.AddToClassList(USS_PROPERTY);
            _propertyLabel.AddToClassList("text-body");
            _propertyLabel.style.display = DisplayStyle.None;
            _container.Add(_propertyLabel);

            _textField = new TextField();
            _textField.AddToClassList(USS_INPUT);
            _textField.AddToClassList("text-body");
            _container.Add(_textField);

            _icon = new VisualElement();
            _icon.AddToClassList(USS_ICON);
            _icon.style.display = DisplayStyle.None;
            _container.Add(_icon);

            _hintRow = new VisualElement();
            _hintRow.AddToClassList(USS_HINT_ROW);
            _hintRow.style.display = DisplayStyle.None;
            Add(_hintRow);

            _hintIcon = new VisualElement();
            _hintIcon.AddToClassList(USS_HINT_ICON);
            _hintIcon.style.display = DisplayStyle.None;
            _hintRow.Add(_hintIcon);

            _hintLabel = new Label();
            _hintLabel.AddToClassList(USS_HINT);
            _hintLabel.AddToClassList("text-body-small");
            _hintRow.Add(_hintLabel);

            // The change callback is on the inner field, while focus callbacks are on this element
            // and catch bubbled focus events from its children.
            _textField.RegisterValueChangedCallback(OnTextFieldValueChanged);
            RegisterCallback<FocusInEvent>(OnFocusIn);
            RegisterCallback<FocusOutEvent>(OnFocusOut);
            // Both key handlers use the trickle-down phase, so they run before the keystroke
            // reaches the editable text inside the TextField. OnKeyDown is registered first and
            // runs first.
            _textField.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _textField.RegisterCallback<KeyDownEvent>(FilterTypedCharacter, TrickleDown.TrickleDown);

            // The field starts empty, so the placeholder class is set at once.
            UpdatePlaceholderClass();
        }

        #endregion

        #region Event Handlers

        private void OnTextFieldValueChanged(ChangeEvent<string> evt) {
            UpdatePlaceholderClass();
            OnValueChanged?.Invoke(evt.newValue);

            // Focusing replaces Error or Success with Focused, so this check passes only for
            // changes made while one of those states is current, such as a Value set while
            // unfocused or edits after SetError.
            if (_validateOnValueChanged) {
                // Only re-validate if we're already in a terminal state
                if (State == TextFieldState.Error || State == TextFieldState.Success) {
                    Validate();
                }
            }
        }

        private void UpdatePlaceholderClass() {
            // An empty or null value counts as showing the placeholder.
            _textField.EnableInClassList(USS_PLACEHOLDER, string.IsNullOrEmpty(_textField.value));
        }

        private void OnFocusIn(FocusInEvent evt) {
            // Error or Success is replaced too, removing their classes, though the hint text they
            // set stays.
            if (State != TextFieldState.Disabled)
                State = TextFieldState.Focused;
        }

        private void OnFocusOut(FocusOutEvent evt) {
            if (State == TextFieldState.Focused)
                State = TextFieldState.Normal;

            // Runs after the return to Normal, so validation can then move the state to Success or
            // Error.
            if (_validateOnFocusLost)
                Validate();

            OnEditEnded?.Invoke();
        }

        /// <summary>
        /// The text is checked as it would be after typing replaces the selection. For "1234" with
        /// cursor 3 and select 1, start is 1, end is 3, and ValidateInput gets ("14", 1, ch).
        /// </summary>
        private void FilterTypedCharacter(KeyDownEvent evt) {
            // Navigation and deletion keys (Backspace, Delete, arrows, etc.)
            // also surface as keydown events on Unity's TextField, but are
            // never filtered.
            if (ValidateInput == null
             || evt.character == 0
             || char.IsControl(evt.character)
             || evt.actionKey)
                return;

            var text = _textField.value ?? String.Empty;

            // Clamping keeps Remove in range if the indices exceed the text length; end is never
            // below start.
            var start = Mathf.Clamp(
                Mathf.Min(_textField.cursorIndex, _textField.selectIndex), 0, text.Length);
            var end   = Mathf.Clamp(
                Mathf.Max(_textField.cursorIndex, _textField.selectIndex), start, text.Length);

            var remainingText = text.Remove(start, end - start);
            var added         = ValidateInput.Invoke(remainingText, start, evt.character);

            // Only a zero result is acted on: stopping propagation keeps the keystroke from being
            // inserted, and any other result lets the typed character through.
            if (added == 0) evt.StopPropagation();
        }

        private void OnKeyDown(KeyDownEvent evt) {
            var isEnter = evt.keyCode == KeyCode.Return
              ||          evt.keyCode == KeyCode.KeypadEnter;

            // A keydown that carries only a '\n' or '\r' character does not raise OnSubmit, but
            // with EndEditOnSubmit it is stopped below, so no newline is inserted.
            if (!isEnter && evt.character != '\n' && evt.character != '\r')  return;

            if (isEnter)
                OnSubmit?.Invoke();

            if (!EndEditOnSubmit)  return;

            evt.StopPropagation();

            if (isEnter)
                EndEdit();
        }

        private void EndEdit() {
            // Blurs only an element inside this control, never focus held elsewhere; the blur
            // raises FocusOut, which runs focus-lost validation and OnEditEnded.
            if (focusController?.focusedElement is VisualElement { } focusedElement
             && Contains(focusedElement))
                focusedElement.Blur();
        }

        #endregion

        #region State Classes

        /// <summary>
        /// Mirrors AddStateClass; Normal has no classes, and leaving Error also hides the hint
        /// icon.
        /// </summary>
        private void RemoveStateClass(TextFieldState state) {
            switch (state) {
                case TextFieldState.Focused:
                    _container.RemoveFromClassList(USS_FOCUSED);
                    break;
                case TextFieldState.Success:
                    _container.RemoveFromClassList(USS_SUCCESS);
                    _hintLabel.RemoveFromClassList(USS_SUCCESS);
                    break;
                case TextFieldState.Error:
                    _container.RemoveFromClassList(USS_ERROR);
                    _hintLabel.RemoveFromClassList(USS_ERROR);
                    _hintIcon.style.display = DisplayStyle.None;
                    break;
                case TextFieldState.Disabled:
                    _container.RemoveFromClassList(USS_DISABLED);
                    break;
            }
        }

        private void AddStateClass(TextFieldState state) {
            switch (state) {
                case TextFieldState.Focused:
                    _container.AddToClassList(USS_FOCUSED);
                    break;
                case TextFieldState.Success:
                    _container.AddToClassList(USS_SUCCESS);
                    _hintLabel.AddToClassList(USS_SUCCESS);
                    break;
                case TextFieldState.Error:
                    _container.AddToClassList(USS_ERROR);
                    _hintLabel.AddToClassList(USS_ERROR);
                    _hintIcon.style.display = DisplayStyle.Flex;
                    break;
                case TextFieldState.Disabled:
                    _container.AddToClassList(USS_DISABLED);
                    break;
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Runs validation against the current value and updates the field state.
        /// </summary>
        public TextFieldValidationResult Validate() {
            TextFieldValidationResult result;

            // The required check comes first. With IsRequired true and Value "", the result fails
            // with the fixed message and ValidationLogic is not called; with no logic set, the
            // result succeeds.
            if (_isRequired && string.IsNullOrEmpty(Value)) {
                result = new TextFieldValidationResult(false, "This field is required");
            }
            else if (ValidationLogic != null) {
                result = ValidationLogic.Invoke(Value);
            }
            else {
                result = new TextFieldValidationResult(
                    success: true,
                    message: ""
                );
            }

            IsValid = result.Success;

            // An empty value that passes goes to Normal rather than Success. On success the
            // result's message is not shown, because the hint reverts to _baseHint.
            if (result.Success) {
                if (!string.IsNullOrEmpty(Value))
                {
                    State = TextFieldState.Success;
                }
                else
                {
                    State = TextFieldState.Normal;
                }
                // Clear success hint back to default hint message
                Hint = _baseHint;
            }
            else {
                State = TextFieldState.Error;
                // The failure message becomes the hint; a null or empty message hides the hint
                // row.
                Hint  = result.Message;
            }

            // Raised after state and hint are updated, so handlers see the final appearance.
            OnValidated?.Invoke(result);
            return result;
        }

        #endregion
        #region Public API

        /// <summary>Programmatically sets the field to error state.</summary>
        public void SetError(string message) {
            // Does not raise OnValidated and does not run ValidationLogic.
            IsValid = false;
            State   = TextFieldState.Error;
            Hint    = message;
        }

        /// <summary>Programmatically sets the field to success state.</summary>
        public void SetSuccess(string message = "") {
            IsValid = true;
            State   = TextFieldState.Success;
            // The default empty message hides the hint row.
            Hint    = message;
        }

        /// <summary>Resets validation state back to normal.</summary>
        public void ResetState() {
            IsValid = true;
            State   = TextFieldState.Normal;
            Hint    = _baseHint;
        }

        /// <summary>Clears the field value and resets state.</summary>
        public void Clear() {
            // The Value setter can raise the change callback, which may run Validate when in Error
            // or Success; ResetState then overrides that result with Normal and the base hint.
            Value = string.Empty;
            ResetState();
        }

        public void SetBaseHint(string hint) {
            _baseHint = hint;
            // Outside Normal, including Focused, the new base hint appears only at the next
            // successful Validate or ResetState.
            if (State == TextFieldState.Normal) Hint = hint;
        }


        #endregion
    }
}
