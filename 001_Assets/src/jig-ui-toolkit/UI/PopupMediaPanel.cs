/*
 * Shows a modal popup built from a UXML tree, with a title, a type icon, a description with
 * clickable links, an optional media image or video texture, a warning line, a dropdown, an input
 * field, inline and bottom action buttons, and a checkbox. The constructor looks up every named
 * element once and wires the click, checkbox and link handlers. Callers are expected to call
 * Configure first, because it hides any open popup, drops every event subscriber and link
 * callback, and resets each optional section; after that they fill sections with the Set methods
 * and open the popup with Show. Each section is shown or hidden by toggling the "hidden" USS
 * class. SetPopupState moves the popup between Normal, Loading, Success and Failed, which changes
 * how the action buttons look and whether they are enabled. Show and Hide cancel any running
 * transition and defer to the base panel, and the Hidden event runs OnPanelHidden, which collapses
 * the overlay and raises OnClose and then OnHide.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UnityEngine.Video;

namespace QuanoRen.UIToolkit
{
    public class PopupMediaPanel : JigPanel
    {
        /// <summary>
        /// Each element field is filled by name in the constructor and stays null if the UXML lacks
        /// that name, which is why members guard every use with a null check or a null-conditional
        /// call.
        /// </summary>
        private readonly VisualElement _overlay;
        private readonly VisualElement _container;
        private readonly VisualElement _body;
        private readonly VisualElement _content;
        private readonly VisualElement _icon;
        private readonly Label _titleLabel;
        private readonly JigIconButton _closeButton;

        private readonly VisualElement _mediaArea;
        private readonly VisualElement _mediaImage;
        private readonly VisualElement _mediaImageOverlay;

        private readonly VisualElement _descriptionContainer;
        private readonly Label _descriptionLabel;
        private readonly VisualElement _inlineButtonsContainer;

        private readonly VisualElement _warningNotification;
        private readonly VisualElement _warningIcon;
        private readonly Label _warningText;

        private readonly JigDropdown _dropdown;

        private readonly VisualElement _inputFieldContainer;
        private readonly Label _inputFieldLabel;
        private readonly JigTextField _inputField;
        private readonly Label _inputFieldStatus;

        private readonly VisualElement _buttonsContainer;

        private readonly VisualElement _checkboxContainer;
        private readonly Toggle _checkbox;
        private readonly Label _checkboxLabel;

        /// <summary>
        /// Backing fields for Type and State; Configure resets the state to Normal by writing the
        /// field directly, so no OnPopupStateChanged is raised for that reset.
        /// </summary>
        private PopupType _popupType = PopupType.None;
        private PopupState _popupState = PopupState.Normal;
        private bool _showCheckbox = false;
        private bool _showIcon = true;
        private bool _dismissable = true; // Allow popup to be dismissed by close button or overlay click
        private bool _hideOnExternClick = true; // Allow popup to be hidden when clicking outside
        private bool _defaultHideOnButtonClick = true; // Hide popup when buttons click if their configured HideOnClick is not set

        /// <summary>
        /// Stays null when the overlay or container is missing, and Show and Hide both return early
        /// in that case, so such a panel can never open.
        /// </summary>
        private readonly JigPopupTransition _transition;
        private const string LINK_COLOR = "#2F4DE4";
        /// <summary>
        /// Matches two link forms: an anchor tag whose href may or may not be quoted (groups 1 and
        /// 2), or a link tag (groups 3 and 4). The lazy content group stops at the first closing
        /// tag, and Singleline lets link text span newlines. For example, &lt;a
        /// href=help&gt;Docs&lt;/a&gt; gives group 1 "help" and group 2 "Docs".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LINK_REGEX = new System.Text.RegularExpressions.Regex(
            @"<a\s+href=""?([^"">]+)""?>(.*?)</a>|<link=""?([^"">]+)""?>(.*?)</link>",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline
        );

        private PopupIcons _icons;
        /// <summary>
        /// Maps a link id to the action run when that link is clicked; read by OnLinkTagClicked,
        /// replaced per id by RegisterLinkCallback, and emptied by Configure.
        /// </summary>
        private Dictionary<string, Action> _linkCallbacks = new Dictionary<string, Action>();
        /// <summary>
        /// These two lists are kept in step at the same index, configuration and created element,
        /// and UpdateButtonStates pairs them by position.
        /// </summary>
        private List<PopupButton> _configuredButtons = new List<PopupButton>();
        private List<Button> _buttonElements = new List<Button>();

        /// <summary>
        /// Options and callback of the current dropdown; both are null while no dropdown is shown,
        /// which makes the CurrentDropdown properties return empty or null.
        /// </summary>
        private List<PopupDropdownOption> _dropdownOptions;
        private Action<int> _onDropdownValueChanged;

        /// <summary>
        /// Inline buttons sit under the description; they never hide the popup and are not touched
        /// by popup state changes.
        /// </summary>
        private List<PopupButton> _inlineButtons = new List<PopupButton>();
        private List<Button> _inlineButtonElements = new List<Button>();

        public PopupMediaPanel(VisualTreeAsset popupMediaUXML) : base(popupMediaUXML, false)
        {
            _overlay = this.Q<VisualElement>("Overlay");
            _container = this.Q<VisualElement>("Container");
            _body = this.Q<VisualElement>("Body");
            _content = this.Q<VisualElement>("Content");
            _icon = this.Q<VisualElement>("Icon");
            _titleLabel = this.Q<Label>("Title");
            _closeButton = this.Q<JigIconButton>("CloseButton");

            _mediaArea = this.Q<VisualElement>("MediaArea");
            _mediaImage = this.Q<VisualElement>("MediaImage");
            _mediaImageOverlay = this.Q<VisualElement>("MediaImageOverlay");

            _descriptionContainer = this.Q<VisualElement>("DescriptionContainer");
            _descriptionLabel = this.Q<Label>("Description");
            _inlineButtonsContainer = this.Q<VisualElement>("InlineButtons");

            _warningNotification = this.Q<VisualElement>("WarningNotification");
            _warningIcon = this.Q<VisualElement>("WarningIcon");
            _warningText = this.Q<Label>("WarningText");

            _dropdown = this.Q<JigDropdown>("Dropdown");

            _inputFieldContainer = this.Q<VisualElement>("InputFieldContainer");
            _inputFieldLabel = this.Q<Label>("InputFieldLabel");
            _inputField = this.Q<JigTextField>("InputField");
            _inputFieldStatus = this.Q<Label>("InputFieldStatus");

            _buttonsContainer = this.Q<VisualElement>("Buttons");

            _checkboxContainer = this.Q<VisualElement>("CheckboxContainer");
            _checkbox = this.Q<Toggle>("Checkbox");
            _checkboxLabel = this.Q<Label>("CheckboxLabel");

            // Returning here leaves _transition null and registers no handlers, so the panel stays
            // inert, although any elements that were found remain assigned.
            if (_overlay == null || _container == null)
            {
                Debug.LogError("PopupMediaPanel: Required elements not found in UXML");
                return;
            }

            _transition = new JigPopupTransition(_overlay, _container);

            RegisterEventHandlers();

            // Every hide path ends in OnPanelHidden through this subscription, whether it came
            // from the close button, an overlay click, an action button or Hide.
            Hidden += OnPanelHidden;

            // Removing the panel from its UI tree forces an immediate hide, so a running
            // transition is cancelled instead of animating an element that is no longer attached.
            RegisterCallback<DetachFromPanelEvent>(_ => Hide(true));

            // Fill parent so Flex centering works
            this.StretchToParentSize();
            // The root itself ignores pointer picking while hidden; Show switches it to Position
            // and OnPanelHidden switches it back.
            pickingMode = PickingMode.Ignore;
        }

        public void SetIcons(PopupIcons icons)
        {
            _icons = icons;
        }

        private void RegisterEventHandlers()
        {
            _closeButton?.RegisterCallback<ClickEvent>(OnCloseClicked);

            _checkbox?.RegisterValueChangedCallback(OnCheckboxValueChanged);

            _overlay?.RegisterCallback<ClickEvent>(evt =>
            {
                // Checking the target means only clicks landing on the overlay itself count, not
                // clicks that bubbled up from child elements. Both flags must allow it, because
                // Loading turns _hideOnExternClick off even for a dismissable popup.
                if (evt.target == _overlay && _hideOnExternClick && _dismissable)
                {
                    Hide();
                }
            });

            // Stops clicks inside the container from bubbling further up the tree.
            _container?.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());

            // Links in the description and in the warning text both resolve through the same
            // OnLinkTagClicked lookup.
            _descriptionLabel?.RegisterCallback<PointerUpLinkTagEvent>(OnLinkTagClicked);
            _warningText?.RegisterCallback<PointerUpLinkTagEvent>(OnLinkTagClicked);
        }

        /// <summary>
        /// Resolves a clicked link in order: the id with an optional "FUNC:" prefix and one pair of
        /// surrounding quotes removed, then the raw id, then an http or https address opened in the
        /// browser. For example, FUNC:"retry" becomes retry and runs the callback registered as
        /// retry. Unmatched ids that are not web addresses are ignored.
        /// </summary>
        private void OnLinkTagClicked(PointerUpLinkTagEvent evt)
        {
            string linkID = evt.linkID;
            string funcName = linkID;

            if (funcName.StartsWith("FUNC:")) {
                funcName = funcName.Substring(5);
            }

            // The length check keeps a lone quote character from being treated as an opening and
            // closing pair.
            if (funcName.Length >= 2 && funcName[0] == '"' && funcName[funcName.Length - 1] == '"') {
                funcName = funcName.Substring(1, funcName.Length - 2);
            }

            if (_linkCallbacks.TryGetValue(funcName, out Action callback))
            {
                // A registered callback may be null, because RegisterLinkCallback accepts null,
                // hence the null-conditional call.
                callback?.Invoke();
            }
            else if (_linkCallbacks.TryGetValue(linkID, out Action directCallback))
            {
                directCallback?.Invoke();
            }
            else if (linkID.StartsWith("http://") || linkID.StartsWith("https://"))
            {
                Application.OpenURL(linkID);
            }
        }

        /// <summary>
        /// The close button is also hidden when not dismissable, but this check still blocks a
        /// click if it is shown some other way.
        /// </summary>
        private void OnCloseClicked(ClickEvent evt)
        {
            if (_dismissable)
            {
                Hide();
            }
        }

        private void OnCheckboxValueChanged(ChangeEvent<bool> evt)
        {
            OnCheckboxChanged?.Invoke(evt.newValue);
        }

        /// <summary>
        /// Used by the ShowCheckbox setter, so the container follows that flag every time the flag
        /// is assigned.
        /// </summary>
        private void UpdateCheckboxVisibility()
        {
            if (_checkboxContainer == null) return;

            if (_showCheckbox)
            {
                _checkboxContainer.RemoveFromClassList("hidden");
            }
            else
            {
                _checkboxContainer.AddToClassList("hidden");
            }
        }

        /// <summary>
        /// Reuses one panel instance for a new popup. It hides immediately if the popup is shown or
        /// animating, removes all subscribers and link callbacks, applies the texts and flags, and
        /// resets every optional section. Event handlers and link callbacks therefore have to be
        /// registered after this call, not before.
        /// </summary>
        public void Configure(string title, string description, PopupType type = PopupType.None, bool showCheckbox = false, string checkboxLabel = "Don't show this again", bool dismissable = true)
        {
            // Interruptability: if already visible or mid-transition, cancel cleanly before reconfiguring
            if (IsShown || (_transition?.IsRunning ?? false))
                Hide(immediate: true);

            // Remove event listeners from previous configuration
            ClearEventListeners();
            ClearLinkCallbacks();

            // Setting Type also runs UpdateIconForType, which can switch ShowIcon on or off
            // depending on the icons supplied through SetIcons.
            Title = title;
            Description = description;
            Type = type;
            ShowCheckbox = showCheckbox;
            CheckboxLabelText = checkboxLabel;
            IsCheckboxChecked = false; // Reset checkbox state
            Dismissable = dismissable; // Set dismissable property
            _hideOnExternClick = dismissable; // Allow overlay click to dismiss unless explicitly disabled
            _defaultHideOnButtonClick = true; // Hide popup when buttons click if their configured HideOnClick is not set

            // Clearing the buttons here means a later Show with no arguments falls back to the
            // single Ok button.
            ClearMedia();
            HideInputField();
            HideDropdown();
            HideWarning();
            ClearInlineButtons();
            ClearButtons();

            _popupState = PopupState.Normal;

            // Runs after the description is set and the media is cleared, so the body loses any
            // side-by-side or media-only class left from the previous popup.
            UpdateBodyLayout();
        }

        /// <summary>
        /// The State setter raises OnPopupStateChanged only when the value changes, but controls
        /// and buttons are refreshed on every call. Success falls into the default branch. Both
        /// branches overwrite _hideOnExternClick, so a value set earlier through HideOnExternClick
        /// does not survive a state change.
        /// </summary>
        public void SetPopupState(PopupState state)
        {
            State = state;
            switch (state)
            {
                case PopupState.Loading:
                    // Disabling the close button and the overlay dismissal together means a
                    // Loading popup can only be closed from code or through a button that stays
                    // enabled.
                    SetControlsEnabled(false);
                    _hideOnExternClick = false; // Loading popups should not close on overlay click
                    break;
                case PopupState.Normal:
                case PopupState.Failed:
                default:
                    SetControlsEnabled(true);
                    _hideOnExternClick =
                        _dismissable; // Normal and failed popups can be closed if dismissable is true
                    break;
            }

            UpdateButtonStates();
        }

        /// <summary>
        /// Covers only the close button, input field, dropdown and checkbox; the action buttons are
        /// enabled or disabled separately in UpdateButtonStates.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            _closeButton?.SetEnabled(enabled);

            _inputField?.SetEnabled(enabled);

            if (_dropdown != null)
            {
                _dropdown.SetEnabled(enabled);
            }

            _checkbox?.SetEnabled(enabled);
        }

        /// <summary>
        /// Replaces all bottom buttons and creates them in the order given; null or an empty array
        /// leaves none, which lets Show add its default Ok button.
        /// </summary>
        public void SetButtons(params PopupButton[] buttons)
        {
            ClearButtons();

            if (buttons == null || buttons.Length == 0) return;

            _configuredButtons.AddRange(buttons);

            foreach (var buttonConfig in buttons)
            {
                var button = CreateButton(buttonConfig);
                _buttonsContainer?.Add(button);
                _buttonElements.Add(button);
            }
        }

        public void ClearButtons()
        {
            _buttonsContainer?.Clear();
            _buttonElements.Clear();
            _configuredButtons.Clear();
        }

        /// <summary>
        /// Style Primary adds the "primary" class and every other style adds "secondary". On click
        /// the popup hides only when both the button's HideOnClick and DefaultHideOnButtonClick are
        /// true, and that hide is requested before the button's own OnClick runs.
        /// </summary>
        private Button CreateButton(PopupButton config)
        {
            var button = new Button();
            button.AddToClassList("popup-media-btn");
            button.AddToClassList(config.Style == ButtonStyle.Primary ? "primary" : "secondary");

            if (config.Icon != null)
            {
                var iconElement = new VisualElement();
                iconElement.AddToClassList("popup-media-btn-icon");
                iconElement.style.backgroundImage = new StyleBackground(config.Icon);
                button.Add(iconElement);
            }

            var label = new Label(config.Text);
            label.AddToClassList("popup-media-btn-label");
            label.AddToClassList("text-button");
            button.Add(label);

            button.clicked += () =>
            {
                if (config.HideOnClick && _defaultHideOnButtonClick)
                {
                    Hide();
                }
                config.OnClick?.Invoke();
            };
            return button;
        }

        /// <summary>
        /// Sets each bottom button's label, enabled state and CSS class for the current popup
        /// state. A StateLabels entry for the state replaces the label text and decides enabled;
        /// without one, Loading disables every button, Success and Failed disable only primary
        /// buttons, and Normal enables all. Example: a primary button with no StateLabels in Failed
        /// becomes disabled, gains "failure" and loses any spinner.
        /// </summary>
        private void UpdateButtonStates()
        {
            for (int i = 0; i < _buttonElements.Count && i < _configuredButtons.Count; i++)
            {
                var buttonElement = _buttonElements[i];
                var config = _configuredButtons[i];

                // Removing all three state classes first ensures that only the class for the
                // current state remains.
                buttonElement.RemoveFromClassList("loading");
                buttonElement.RemoveFromClassList("success");
                buttonElement.RemoveFromClassList("failure");

                // Needs a default value because TryGetValue is skipped when StateLabels is null.
                ButtonStateConfig stateConfig = default;
                bool hasStateConfig = config.StateLabels != null &&
                                      config.StateLabels.TryGetValue(_popupState, out stateConfig);

                // Without an entry for the new state the label keeps whatever text it last had,
                // including text set for an earlier state.
                if (hasStateConfig)
                {
                    var label = buttonElement.Q<Label>(className: "popup-media-btn-label");
                    if (label != null)
                    {
                        label.text = stateConfig.Label;
                    }
                }

                switch (_popupState)
                {
                    case PopupState.Loading:
                        buttonElement.SetEnabled(hasStateConfig ? stateConfig.Enabled : false);
                        if (config.IsPrimary)
                        {
                            buttonElement.AddToClassList("loading");
                            SetButtonSpinner(buttonElement, true);
                        }

                        break;

                    case PopupState.Success:
                        buttonElement.SetEnabled(hasStateConfig ? stateConfig.Enabled : !config.IsPrimary);

                        if (config.IsPrimary)
                        {
                            buttonElement.AddToClassList("success");
                        }

                        SetButtonSpinner(buttonElement, false);
                        break;

                    case PopupState.Failed:
                        buttonElement.SetEnabled(hasStateConfig ? stateConfig.Enabled : !config.IsPrimary);
                        if (config.IsPrimary)
                        {
                            buttonElement.AddToClassList("failure");
                        }

                        SetButtonSpinner(buttonElement, false);
                        break;

                    case PopupState.Normal:
                    default:
                        buttonElement.SetEnabled(hasStateConfig ? stateConfig.Enabled : true);

                        SetButtonSpinner(buttonElement, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the spinner only the first time it is needed, from the "loading-spinner"
        /// resource, and inserts it at index 0 so it sits before the label. The button's icon is
        /// hidden while the spinner runs. Turning it off stops the spinner, removes it and shows
        /// the icon again, and the lookup by type means repeated calls reuse one spinner per
        /// button.
        /// </summary>
        private void SetButtonSpinner(Button button, bool visible)
        {
            var spinner = button.Q<JigSpinner>();
            var originalIcon = button.Q(className: "popup-media-btn-icon");

            if (visible)
            {
                if (spinner == null)
                {
                    spinner = new JigSpinner();
                    spinner.style.backgroundImage =
                        new StyleBackground(Resources.Load<Texture2D>("loading-spinner"));

                    button.Insert(0, spinner);
                }

                spinner.Start();

                if (originalIcon != null)
                {
                    originalIcon.style.display = DisplayStyle.None;
                }
            }
            else
            {
                if (spinner != null)
                {
                    spinner.Stop(true);
                    spinner.parent?.Remove(spinner);
                }

                if (originalIcon != null)
                {
                    originalIcon.style.display = DisplayStyle.Flex;
                }
            }
        }

        /// <summary>
        /// Un-hides the description container as well as the inline button row, so inline buttons
        /// appear even when the description is empty.
        /// </summary>
        public void SetInlineButtons(params PopupButton[] buttons)
        {
            ClearInlineButtons();

            if (buttons == null || buttons.Length == 0) return;

            _inlineButtons.AddRange(buttons);

            _descriptionContainer?.RemoveFromClassList("hidden");
            _inlineButtonsContainer?.RemoveFromClassList("hidden");

            foreach (var buttonConfig in buttons)
            {
                var button = CreateInlineButton(buttonConfig);
                _inlineButtonsContainer?.Add(button);
                _inlineButtonElements.Add(button);
            }
        }

        private Button CreateInlineButton(PopupButton config)
        {
            var button = new Button();
            button.AddToClassList("popup-media-inline-btn");

            if (config.Icon != null)
            {
                var iconElement = new VisualElement();
                iconElement.AddToClassList("popup-media-inline-btn-icon");
                iconElement.style.backgroundImage = new StyleBackground(config.Icon);
                button.Add(iconElement);
            }

            var label = new Label(config.Text);
            label.AddToClassList("popup-media-inline-btn-label");
            label.AddToClassList("text-button");
            button.Add(label);

            button.clicked += () =>
            {
                config.OnClick?.Invoke();
            };
            return button;
        }

        /// <summary>
        /// Hides the inline row but leaves the description container's visibility to the
        /// Description setter.
        /// </summary>
        public void ClearInlineButtons()
        {
            _inlineButtonsContainer?.Clear();
            _inlineButtonElements.Clear();
            _inlineButtons.Clear();
            _inlineButtonsContainer?.AddToClassList("hidden");
        }

        /// <summary>
        /// A read-only field is shown but disabled. An empty or null label hides the label element,
        /// and any previous status text is hidden.
        /// </summary>
        public void SetInputField(string placeholder, string initialValue = "", string label = null,
            bool readOnly = false)
        {
            if (_inputFieldContainer == null || _inputField == null) return;

            _inputFieldContainer.RemoveFromClassList("hidden");
            _inputField.Placeholder = placeholder;
            _inputField.Value = initialValue;
            _inputField.SetEnabled(!readOnly);

            if (_inputFieldLabel != null)
            {
                if (string.IsNullOrEmpty(label))
                {
                    _inputFieldLabel.AddToClassList("hidden");
                }
                else
                {
                    _inputFieldLabel.text = label;
                    _inputFieldLabel.RemoveFromClassList("hidden");
                }
            }

            SetInputFieldStatus(string.Empty, false);
        }

        /// <summary>
        /// Besides hiding the container, this clears the value and resets the field's state, so
        /// nothing carries over into the next Configure.
        /// </summary>
        public void HideInputField()
        {
            _inputFieldContainer?.AddToClassList("hidden");

            if (_inputField != null)
            {
                _inputField.Value = string.Empty;
                _inputField.ResetState();
            }
        }

        /// <summary>
        /// Validation on focus loss is switched on only when validation logic is supplied, and
        /// passing null turns it off again.
        /// </summary>
        public void SetInputFieldValidation(Func<string, TextFieldValidationResult> validationLogic)
        {
            if (_inputField != null)
            {
                _inputField.ValidationLogic = validationLogic;
                _inputField.ValidateOnFocusLost = validationLogic != null;
            }
        }

        /// <summary>
        /// Without an input field the result is always valid with an empty message.
        /// </summary>
        public TextFieldValidationResult ValidateInputField()
        {
            return _inputField?.Validate() ?? new TextFieldValidationResult(true, "");
        }

        /// <summary>
        /// Empty or null text only hides the status label and leaves its text and classes as they
        /// were. Otherwise both state classes are removed first, and only "error" is added back
        /// when isError is true.
        /// </summary>
        public void SetInputFieldStatus(string text, bool isError = false)
        {
            if (_inputFieldStatus == null) return;

            if (string.IsNullOrEmpty(text))
            {
                _inputFieldStatus.AddToClassList("hidden");
                return;
            }

            _inputFieldStatus.text = text;
            _inputFieldStatus.RemoveFromClassList("hidden");
            _inputFieldStatus.RemoveFromClassList("error");
            _inputFieldStatus.RemoveFromClassList("success");

            if (isError)
            {
                _inputFieldStatus.AddToClassList("error");
            }
        }

        public void SetInputFieldError(string message)
        {
            _inputField?.SetError(message);
        }

        public void SetInputFieldSuccess(string message = "")
        {
            _inputField?.SetSuccess(message);
        }

        /// <summary>
        /// Ignores a null or empty list. Index 0 is selected before the handler is attached, so
        /// that initial selection does not reach onValueChanged through this subscription. Removing
        /// the handler before adding it keeps repeated calls from subscribing it twice.
        /// </summary>
        public void CreateDropdown(List<PopupDropdownOption> options, Action<int> onValueChanged = null)
        {
            if (_dropdown == null || options == null || options.Count == 0)
            {
                return;
            }

            _dropdownOptions = options;
            _onDropdownValueChanged = onValueChanged;

            List<string> optionTexts = new List<string>();
            foreach (var option in options)
            {
                optionTexts.Add(option.Text);
            }

            _dropdown.SetOptions(optionTexts);
            _dropdown.SelectOption(0);

            _dropdown.OnSelectionChanged -= OnDropdownSelectionChanged;
            _dropdown.OnSelectionChanged += OnDropdownSelectionChanged;

            _dropdown.RemoveFromClassList("hidden");
        }

        private void OnDropdownSelectionChanged(int index)
        {
            _onDropdownValueChanged?.Invoke(index);
        }

        /// <summary>
        /// After this call DropdownValue depends only on the dropdown control, while
        /// CurrentDropdownOptionText and CurrentDropdownCallback return empty and null.
        /// </summary>
        public void HideDropdown()
        {
            if (_dropdown != null)
            {
                _dropdown.OnSelectionChanged -= OnDropdownSelectionChanged;
                _dropdown.Clear();
                _dropdown.AddToClassList("hidden");
            }

            _dropdownOptions = null;
            _onDropdownValueChanged = null;
        }

        /// <summary>
        /// Indexes outside the current option list are ignored.
        /// </summary>
        public void SelectDropdownOption(int index)
        {
            if (_dropdown != null && _dropdownOptions != null && index >= 0 && index < _dropdownOptions.Count)
            {
                _dropdown.SelectOption(index);
            }
        }

        /// <summary>
        /// Empty or null text hides the warning. Link markup turns on rich text and is rewritten by
        /// FormatTextWithLinks. A null icon keeps whatever icon was set before.
        /// </summary>
        public void SetWarning(string text, VectorImage icon = null)
        {
            if (_warningNotification == null || _warningText == null)
                return;

            if (string.IsNullOrEmpty(text))
            {
                HideWarning();
                return;
            }

            if (text.Contains("<a href=") || text.Contains("<link="))
            {
                _warningText.enableRichText = true;
                _warningText.text = FormatTextWithLinks(text);
            }
            else
            {
                _warningText.text = text;
            }

            _warningNotification.RemoveFromClassList("hidden");

            if (_warningIcon != null && icon != null)
            {
                _warningIcon.style.backgroundImage = new StyleBackground(icon);
            }
        }

        public void HideWarning()
        {
            _warningNotification?.AddToClassList("hidden");
        }

        /// <summary>
        /// Media plus description adds "side-by-side", media alone adds "media-only", and no media
        /// leaves neither class. It reads Description, which returns the label text after any link
        /// formatting.
        /// </summary>
        private void UpdateBodyLayout()
        {
            if (_body == null) return;

            bool hasMedia = _mediaArea != null && !_mediaArea.ClassListContains("hidden");
            bool hasDescription = !string.IsNullOrEmpty(Description);

            _body.RemoveFromClassList("side-by-side");
            _body.RemoveFromClassList("media-only");

            if (hasMedia && hasDescription)
            {
                _body.AddToClassList("side-by-side");
            }
            else if (hasMedia && !hasDescription)
            {
                _body.AddToClassList("media-only");
            }
        }

        /// <summary>
        /// Uses the icon set's icon for the current type, tinted by type. If there is none and the
        /// type is None, the icon is cleared and hidden. If there is none for any other type, the
        /// previous icon and its visibility stay as they were. Without SetIcons, _icons is null and
        /// only the None branch can act.
        /// </summary>
        private void UpdateIconForType()
        {
            if (_icon == null) return;

            var icon = _icons?.GetIconForType(_popupType);
            if (icon != null)
            {
                _icon.style.backgroundImage = new StyleBackground(icon);
                _icon.style.unityBackgroundImageTintColor = GetIconColorForType(_popupType);
                ShowIcon = true;
            }
            else if (_popupType == PopupType.None)
            {
                _icon.style.backgroundImage = StyleKeyword.None;
                ShowIcon = false;
            }
        }

        /// <summary>
        /// Info, Success and Error get their theme colors; None and any other type get white, which
        /// leaves the icon untinted.
        /// </summary>
        private static Color GetIconColorForType(PopupType type)
        {
            switch (type)
            {
                case PopupType.Info:
                    return JigColors.NOTIFICATION_PRIMARY;
                case PopupType.Success:
                    return JigColors.SUCCESS_PRIMARY;
                case PopupType.Error:
                    return JigColors.ERROR_PRIMARY;
                default:
                    return Color.white;
            }
        }

        private void UpdateIconVisibility()
        {
            if (_icon == null) return;

            if (_showIcon)
            {
                _icon.RemoveFromClassList("hidden");
            }
            else
            {
                _icon.AddToClassList("hidden");
            }
        }

        /// <summary>
        /// Replaces the icon directly without changing the tint, so the tint from the last
        /// type-based icon stays. Null clears and hides it.
        /// </summary>
        public void SetIcon(VectorImage icon)
        {
            if (_icon == null)
            {
                return;
            }

            if (icon != null)
            {
                _icon.style.backgroundImage = new StyleBackground(icon);
                ShowIcon = true;
            }
            else
            {
                _icon.style.backgroundImage = StyleKeyword.None;
                ShowIcon = false;
            }
        }

        /// <summary>
        /// A null texture is ignored rather than clearing the media; use ClearMedia for that.
        /// Showing media updates the body layout at once.
        /// </summary>
        public void SetMediaImage(Texture2D texture)
        {
            if (_mediaImage == null || _mediaArea == null || texture == null)
            {
                return;
            }

            _mediaImage.style.backgroundImage = new StyleBackground(texture);
            _mediaArea.RemoveFromClassList("hidden");
            UpdateBodyLayout();
        }

        /// <summary>
        /// Independent of the media area's visibility; null hides the overlay layer.
        /// </summary>
        public void SetMediaImageOverlay(Texture2D texture)
        {
            if (_mediaImageOverlay == null)
            {
                return;
            }

            if (texture != null)
            {
                _mediaImageOverlay.style.backgroundImage = new StyleBackground(texture);
                _mediaImageOverlay.style.display = DisplayStyle.Flex;
            }
            else
            {
                _mediaImageOverlay.style.backgroundImage = StyleKeyword.None;
                _mediaImageOverlay.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Uses the player's target render texture as read at call time; if the player has no
        /// target texture, nothing is shown and the layout is unchanged.
        /// </summary>
        public void SetVideoPlayer(VideoPlayer videoPlayer)
        {
            if (_mediaArea == null || _mediaImage == null || videoPlayer == null)
            {
                return;
            }

            if (videoPlayer.targetTexture != null)
            {
                _mediaImage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(videoPlayer.targetTexture));
                _mediaArea.RemoveFromClassList("hidden");
                UpdateBodyLayout();
            }
        }

        /// <summary>
        /// Also called by Configure, and it recomputes the layout so the body drops its media
        /// classes.
        /// </summary>
        public void ClearMedia()
        {
            if (_mediaImage != null)
            {
                _mediaImage.style.backgroundImage = StyleKeyword.None;
            }

            if (_mediaImageOverlay != null)
            {
                _mediaImageOverlay.style.backgroundImage = StyleKeyword.None;
                _mediaImageOverlay.style.display = DisplayStyle.None;
            }

            if (_mediaArea != null)
            {
                _mediaArea.AddToClassList("hidden");
            }

            UpdateBodyLayout();
        }

        /// <summary>
        /// Configure sets all four events to null, so subscribers added before Configure are lost.
        /// </summary>
        public event Action OnClose;
        public event Action OnHide;
        public event Action<bool> OnCheckboxChanged;
        public event Action<PopupState> OnPopupStateChanged;

        public PopupType Type
        {
            get => _popupType;
            set
            {
                _popupType = value;
                UpdateIconForType();
            }
        }

        /// <summary>
        /// The private setter is reached only through SetPopupState.
        /// </summary>
        public PopupState State
        {
            get => _popupState;
            private set
            {
                if (_popupState == value) return;
                _popupState = value;
                OnPopupStateChanged?.Invoke(_popupState);
            }
        }

        public string Title
        {
            get => _titleLabel?.text ?? string.Empty;
            set
            {
                if (_titleLabel != null)
                {
                    _titleLabel.text = value;
                }
            }
        }

        /// <summary>
        /// An empty value hides the description container. Text with link markup is stored in its
        /// rewritten form, so the getter returns the formatted string, not the value that was
        /// assigned.
        /// </summary>
        public string Description
        {
            get => _descriptionLabel?.text ?? string.Empty;
            set
            {
                if (_descriptionLabel == null) return;

                bool hasDescription = !string.IsNullOrEmpty(value);
                _descriptionContainer?.EnableInClassList("hidden", !hasDescription);

                if (hasDescription && (value.Contains("<a href=") || value.Contains("<link=")))
                {
                    _descriptionLabel.enableRichText = true;
                    _descriptionLabel.text = FormatTextWithLinks(value);
                }
                else
                {
                    _descriptionLabel.text = value;
                }
            }
        }


        public string CheckboxLabelText
        {
            get => _checkboxLabel?.text ?? string.Empty;
            set
            {
                if (_checkboxLabel != null)
                {
                    _checkboxLabel.text = value;
                }
            }
        }

        public bool IsCheckboxChecked
        {
            get => _checkbox?.value ?? false;
            set
            {
                if (_checkbox != null)
                {
                    _checkbox.value = value;
                }
            }
        }

        public bool ShowCheckbox
        {
            get => _showCheckbox;
            set
            {
                _showCheckbox = value;
                UpdateCheckboxVisibility();
            }
        }

        public bool ShowIcon
        {
            get => _showIcon;
            set
            {
                _showIcon = value;
                UpdateIconVisibility();
            }
        }

        /// <summary>
        /// Hides the close button when false, and the close handler and the overlay handler both
        /// check this flag.
        /// </summary>
        public bool Dismissable
        {
            get => _dismissable;
            set
            {
                _dismissable = value;
                // Show/hide close button
                if (_closeButton != null)
                {
                    _closeButton.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// Overwritten by Configure and by every SetPopupState call.
        /// </summary>
        public bool HideOnExternClick
        {
            get => _hideOnExternClick;
            set => _hideOnExternClick = value;
        }

        public bool DefaultHideOnButtonClick
        {
            get => _defaultHideOnButtonClick;
            set => _defaultHideOnButtonClick = value;
        }

        public string InputValue => _inputField?.Value ?? string.Empty;

        public string InputFieldPlaceholder
        {
            get => _inputField?.Placeholder ?? string.Empty;
            set
            {
                if (_inputField != null)
                {
                    _inputField.Placeholder = value;
                }
            }
        }

        public bool IsVisible => IsShown;

        /// <summary>
        /// -1 when the UXML has no dropdown.
        /// </summary>
        public int DropdownValue => _dropdown?.SelectedIndex ?? -1;

        /// <summary>
        /// Empty when no dropdown options are set or the selected index is outside the option list.
        /// </summary>
        public string CurrentDropdownOptionText =>
            _dropdownOptions == null || _dropdown == null || _dropdown.SelectedIndex < 0 ||
            _dropdown.SelectedIndex >= _dropdownOptions.Count
                ? string.Empty
                : _dropdownOptions[_dropdown.SelectedIndex].Text;

        public Action CurrentDropdownCallback =>
            _dropdownOptions == null || _dropdown == null || _dropdown.SelectedIndex < 0 ||
            _dropdown.SelectedIndex >= _dropdownOptions.Count
                ? null
                : _dropdownOptions[_dropdown.SelectedIndex].Callback;

        /// <summary>
        /// Passed buttons replace the current ones. With none passed and none configured, a single
        /// primary "Ok" button is added; otherwise existing buttons are kept. Any running
        /// transition is cancelled, the overlay and picking are enabled, the base panel is shown,
        /// and BringToFront draws the popup above its siblings.
        /// </summary>
        public void Show(params PopupButton[] buttons)
        {
            if (buttons != null && buttons.Length > 0)
            {
                SetButtons(buttons);
            }
            else if (_configuredButtons.Count == 0)
            {
                // Default to a single "Ok" button when nothing configured
                SetButtons(PopupButton.Primary("Ok"));
            }

            if (_transition == null)
                return;

            _transition.Cancel();

            pickingMode = PickingMode.Position;
            _overlay.style.display = DisplayStyle.Flex;

            base.Show();
            BringToFront();
        }

        /// <summary>
        /// The IsShown check stops the transition from running when this is called while the panel
        /// is not shown.
        /// </summary>
        protected override void AnimateIn()
        {
            // Only animate if show() has been called (IsShown = true)
            if (IsShown)
            {
                _transition.Show();
            }
        }

        /// <summary>
        /// Skips the call when already hidden, except for an immediate hide while a transition is
        /// still running. That exception is what lets Configure and a detach stop a fade that is
        /// still playing.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            // Nothing to do if already hidden and there's no transition to clean up.
            if (_transition == null || (!IsShown && !(immediate && _transition.IsRunning)))
                return;

            _transition.Cancel();

            base.Hide(immediate);
        }

        /// <summary>
        /// Hands the completion callback to the transition so the base panel can finish hiding once
        /// the animation ends.
        /// </summary>
        protected override void AnimateOut(Action onComplete)
        {
            _transition.Hide(onComplete);
        }

        /// <summary>
        /// Runs for every hide, so OnClose and OnHide both fire whichever way the popup was closed,
        /// OnClose first.
        /// </summary>
        private void OnPanelHidden()
        {
            _overlay.style.display = DisplayStyle.None;
            pickingMode = PickingMode.Ignore;
            OnClose?.Invoke();
            OnHide?.Invoke();
        }

        /// <summary>
        /// Sets the events to null, which is only possible inside the declaring class.
        /// </summary>
        private void ClearEventListeners()
        {
            OnClose = null;
            OnHide = null;
            OnCheckboxChanged = null;
            OnPopupStateChanged = null;
            ClearLinkCallbacks();
        }

        /// <summary>
        /// Registering the same id again replaces the earlier callback. Because Configure clears
        /// every callback, register them after Configure.
        /// </summary>
        public void RegisterLinkCallback(string linkId, Action callback)
        {
            _linkCallbacks[linkId] = callback;
        }

        public void ClearLinkCallbacks()
        {
            _linkCallbacks.Clear();
        }

        /// <summary>
        /// First strips every u, b and color tag from the whole text, not only inside links, and
        /// then rewrites both link forms into a link tag with the link color and an underline.
        /// Because stripping happens first, the tags it inserts survive. Example:
        /// &lt;b&gt;See&lt;/b&gt; &lt;a href=help&gt;docs&lt;/a&gt; becomes See
        /// &lt;link="help"&gt;&lt;color=#2F4DE4&gt;&lt;u&gt;docs&lt;/u&gt;&lt;/color&gt;&lt;/link&gt;.
        /// </summary>
        private static string FormatTextWithLinks(string text)
        {
            text = System.Text.RegularExpressions.Regex.Replace(text, @"</?[uUbB]>|<color=[^>]*>|</color>", "");

            return LINK_REGEX.Replace(text, match =>
            {
                var href = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[3].Value;
                var content = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value;

                return $"<link=\"{href}\"><color={LINK_COLOR}><u>{content}</u></color></link>";
            });
        }
    }
}
