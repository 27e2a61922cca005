/*
 * Builds and runs one modal popup. The static CreatePopup instantiates the panel prefab held by
 * the UIController singleton under its main canvas, then fills in the title, message, info text,
 * icons, inline buttons, sizes, exit button and warning. Callers may then set up the input field
 * or dropdown and call Show, which wires the footer buttons and animates the panel from scale zero
 * and alpha zero. SetPopupState locks or unlocks the exit button, background dismissal, input
 * field and the button set from the latest InitialiseButtons call. Hide animates out, raises
 * OnHide, and once the tween ends destroys this component, whose OnDestroy then removes the whole
 * GameObject.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// This class is attached to the main popup panel and is used to set the type of popup and provide links to the sub components
    /// </summary>
    public class PopupPanelControllerV2 : MonoBehaviour
    {
        /// <summary>
        /// Raised at the start of Hide, as soon as the hide tweens begin. The panel is destroyed
        /// only when the scale tween completes afterwards.
        /// </summary>
        public event Action OnHide;

        /// <summary>
        /// Raised by SetPopupState after the control states are applied. It carries the requested
        /// POPUP_STATE, not the mapped selection state.
        /// </summary>
        public event Action<POPUP_STATE> OnPopupStateChanged;

        /// <summary>
        /// RectTransform of _popup, cached in Awake. Show tweens its scale from 0 to 1, Hide tweens
        /// it back to 0, and SetUISizes sets its width.
        /// </summary>
        protected RectTransform _rect;

        /// <summary>
        /// When true, the next edit of the input field hides the status label. SetInputFieldStatus
        /// sets this flag and OnInputFieldValueChanged reads it.
        /// </summary>
        protected bool _disableInputFieldStatusOnTextChanged = false;

        // Text
        public string Title
        {
            get
            {
                return _title.text;
            }
            set
            {
                _title.text = value;
            }
        }

        public string Message
        {
            get
            {
                return _message.text;
            }
            set
            {
                _message.text = value;
            }
        }

        public string CallToAction
        {
            get { return _info.text; }
            set { _info.text = value; }
        }

        /// <summary>
        /// Exposes the info label itself, so callers can change more than its text.
        /// </summary>
        public TMP_Text CallToActionLabel { get { return _info; } }

        public string InputValue
        {
            get
            {
                return _inputField.text;
            }
        }

        /// <summary>
        /// Callback of the currently selected dropdown option. It stays null until CreateDropdown
        /// sets it to the first option's callback, and OnDropdownValueChange updates it.
        /// </summary>
        public Action CurrentDropdownAction
        {
            get
            {
                return _currentDropdownAction;
            }
        }

        /// <summary>
        /// Indexes _dropdownOptions with the dropdown's value. CreateDropdown fills both lists in
        /// the same order, so the indexes match. This needs CreateDropdown to have run first,
        /// because _dropdownOptions is null until then.
        /// </summary>
        public string CurrentDropdownOptionName
        {
            get
            {
                return _dropdownOptions[_dropdown.value].Text;
            }
        }

        /// <summary>
        /// SetUISizes applies these values when CreatePopup runs. _popupWidth is replaced when a
        /// positive popupPreferredWidth is given.
        /// </summary>
        [Space]
        [Header("UI Sizes")]
        [SerializeField] private float _headerTextSize = 120f;
        [SerializeField] private float _contentTextSize = 28f;
        [SerializeField] private float _callToActionTextSize = 30f;
        [SerializeField] private float _buttonTextSize = 26f;
        [SerializeField] private float _inputFieldTextSize = 28f;
        [SerializeField] private int _buttonHeight = 80;
        [SerializeField] private float _popupWidth = 1222f;

        /// <summary>
        /// Root of the visible panel. Its RectTransform is the one scaled on show and hide.
        /// </summary>
        [SerializeField] private GameObject _popup;
        /// <summary>
        /// Alpha of this group is faded from 0 to 1 in Show and back to 0 in Hide.
        /// </summary>
        [SerializeField] private CanvasGroup _globalCanvasGroup;
        [SerializeField] private Button _exitButton;
        [SerializeField] private ScrollRect _contentScrollRect;
        [SerializeField] private LayoutElement _contentLayoutElement;
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _message;
        [SerializeField] private TextMeshProUGUI _info;

        [SerializeField] private TMP_SpriteAsset _jigIcons;

        /// <summary>
        /// Receives linkFunctionTarget from CreatePopup.
        /// </summary>
        [SerializeField] private OpenHyperLinks _hyperLinkOpener;

        [SerializeField] private Transform _headerLineSeparator;

        // Popup Content
        [Space]
        [SerializeField] private SVGImage _messageBackground;

        [SerializeField] private SVGImage _messageBorder;
        [SerializeField] private LayoutGroup _messageLayoutGroup;

        // Popup Dropdown
        [Space]
        [SerializeField] private TMP_Dropdown _dropdown;

        // Popup Input Field
        [Space]
        [SerializeField] private SimpleInputField _inputField;

        [SerializeField] private TextMeshProUGUI _inputFieldLabel;
        [SerializeField] private TextMeshProUGUI _inputFieldStatus;

        // Popup Buttons
        [Space]
        [SerializeField] private SimpleButton[] _buttons;

        [SerializeField] private AnimationCurve _showingCurve;
        [SerializeField] private AnimationCurve _hidingCurve;
        /// <summary>
        /// Slots filled by CreatePopup from its inlineButtons. The footer slots in _buttons are
        /// filled later by Show.
        /// </summary>
        [SerializeField] private SimpleButton[] _inlineButtons;       

        /// <summary>
        /// CreatePopup sets this flag. When false, the exit button is hidden and background clicks
        /// never hide the popup, whatever HideOnExternClick says.
        /// </summary>
        [Space]
        private bool _dismissable = true;

        /// <summary>
        /// SetControlStates turns this off in the Loading and Disabled states and back on in every
        /// other state, so a background click cannot close a loading popup.
        /// </summary>
        public bool HideOnExternClick = true;
        /// <summary>
        /// Passed to each NewPopupButton when it is bound to a slot in InitialiseButtons.
        /// </summary>
        public bool DefaultHideOnButtonClick = true;

        [Header("Popup Icons")] 
        [SerializeField] private SVGImage _headerIcon;

        [SerializeField] private SVGImage _messageIcon;

        [SerializeField] private Image _messageImage;

        [SerializeField] private Image _messageImageOverlay;
        [SerializeField] private GameObject _warningNotification;
        [SerializeField] private TextMeshProUGUI _warningNotificationText;
        
        [Header("Icon Assets")] 
        [SerializeField] public SVGAsset _infoIcon;
        [SerializeField] public SVGAsset _errorIcon;
        [SerializeField] public SVGAsset _copyClipIcon;
        [SerializeField] public SVGAsset _successIcon;

        [Space]
        [Header("Button Icon Assets")]
        [SerializeField] public SVGAsset _buttonShareIcon;
        [SerializeField] public SVGAsset _buttonDownloadIcon;

        [Header("Dropdown")]
        [SerializeField] private Transform _dropdownSizeObject;
        /// <summary>
        /// CreateDropdown gives the dropdown viewport one of these two heights, depending on the
        /// current device.
        /// </summary>
        [SerializeField] private float _dropdownMaxHeightDesktop = 512f;
        [SerializeField] private float _dropdownMaxHeightMobile = 272f;
        private List<DropdownOption> _dropdownOptions;
        private Action _currentDropdownAction;
        private Action<int> _onDropdownValueChangedCallback;

        /// <summary>
        /// Buttons from the most recent InitialiseButtons call; SetControlStates walks this array.
        /// CreatePopup stores the inline buttons here, and Show then replaces them with the footer
        /// buttons.
        /// </summary>
        private NewPopupButton[] _initialisedPopupButtons;

        /// <summary>
        /// Pairs an option label shown in the dropdown with the callback exposed as
        /// CurrentDropdownAction when that option is selected.
        /// </summary>
        public struct DropdownOption
        {
            public string Text;
            public Action Callback;

            public DropdownOption(string name, Action callback)
            {
                this.Text     = name;
                this.Callback = callback;
            }
        }

        /// <summary>
        /// Sets the scale to zero so the panel stays invisible until Show grows it. The input field
        /// starts hidden until SetInputField, and its change listener is hooked once here.
        /// </summary>
        protected void Awake()
        {
            _rect = _popup.GetComponent<RectTransform>();
            _rect.transform.localScale = Vector3.zero;
            _inputField?.gameObject.SetActive(false);

            _inputField?.onValueChanged.AddListener(OnInputFieldValueChanged);
        }

        protected void Update()
        {
        }

        /// <summary>
        /// Creates a generic popup based on the provided strings (header, message, info)
        /// Icons and text sizes left as default
        /// </summary>
        public static PopupPanelControllerV2 CreatePopup(string header, string message, string info = "", SVGAsset headerIcon = null, SVGAsset messageIcon = null,
                                                       Color? iconColours = null, GameObject linkFunctionTarget = null, Sprite messageImage = null, Sprite messageImageOverlay = null, bool showMessageBackground = true, float popupPreferredWidth = 0, bool separatorLine = false,
                                                       bool dismissable = true, string warningNotification = "", params NewPopupButton[] inlineButtons)
        {
            // The panel is parented to the main canvas of the UIController singleton.
            PopupPanelControllerV2 popupController =
                Instantiate(JigSingleton<UIController>.Instance.PopupPanelV2,
                    JigSingleton<UIController>.Instance.MainCanvas.transform).GetComponent<PopupPanelControllerV2>();

            // A width of 0 or less keeps the serialized _popupWidth. For example, 0 leaves 1222
            // and 900 gives a 900-wide panel once SetUISizes runs.
            if (popupPreferredWidth > 0)
            {
                popupController._popupWidth = popupPreferredWidth;
            }            

            popupController.Title = header;
            popupController._title.gameObject.SetActive(true);

            popupController.Message = message;
            // The whole message group is hidden when the message is null or empty.
            popupController._messageLayoutGroup.gameObject.SetActive(!message.IsNullOrEmpty());

            // Icons
            popupController._headerIcon.vectorGraphics = headerIcon;
            popupController._messageIcon.vectorGraphics = messageIcon;
            // Unity's object-to-bool conversion is used here, so each icon is shown only when its
            // asset is not null. For example, a null headerIcon hides the header icon.
            popupController._headerIcon.gameObject.SetActive(headerIcon);
            popupController._messageIcon.gameObject.SetActive(messageIcon);
            popupController.SetMessageImage(messageImage);
            popupController.SetMessageImageOverlay(messageImageOverlay);
            // The colour is applied to the header icon only. The message icon keeps its prefab
            // colour.
            if (iconColours.HasValue)
            {
                popupController._headerIcon.color = iconColours.Value;
            }

            popupController._info.gameObject.SetActive(!String.IsNullOrEmpty(info));
            popupController._info.text = info;

            // Buttons
            popupController.InitialiseButtons(popupController._inlineButtons, inlineButtons);
            // Inline buttons are bound before SetUISizes runs.
            popupController._hyperLinkOpener.FunctionTarget = linkFunctionTarget;

            // Sizes
            popupController.SetUISizes();

            // The background and border are toggled only when both references are assigned.
            // Otherwise both keep their prefab state.
            if (popupController._messageBackground && popupController._messageBorder)
            {
                popupController._messageBackground.enabled = showMessageBackground;
                popupController._messageBorder.enabled     = showMessageBackground;
            }

            popupController._headerLineSeparator.gameObject.SetActive(separatorLine);

            // The dropdown stays hidden until CreateDropdown is called.
            popupController._dropdown.gameObject.SetActive(false);

            popupController._dismissable = dismissable;
            // The exit button is visible only for dismissable popups.
            popupController._exitButton.gameObject.SetActive(dismissable);

            // The warning banner is shown only when text is given.
            popupController._warningNotification.SetActive(!warningNotification.IsNullOrEmpty());
            popupController._warningNotificationText.SetText(warningNotification);

            return popupController;
        }

        /// <summary>
        /// Creates a popup based on the provided theme and strings for title, content and info
        /// </summary>
        public static PopupPanelControllerV2 CreatePopup(POPUP_TYPE theme, string header, string content, string info = "", GameObject linkFunctionTarget = null,
                                                       float popupPreferredWidth = 0, string warningNotification = "", bool separatorLine = false, params NewPopupButton[] inlineButtons)
        {
            // Passes no icons, so both icons start hidden. SetIconTheme then shows and tints the
            // message icon for the theme; NONE leaves both hidden. Dismissable keeps its default
            // of true.
            PopupPanelControllerV2 popup = CreatePopup(header, content, info, null, null, null, linkFunctionTarget,
                null, null, popupPreferredWidth: popupPreferredWidth, separatorLine: separatorLine, warningNotification: warningNotification, inlineButtons: inlineButtons);
            popup.SetIconTheme(theme);

            return popup;
        }

        public void SetHeaderIcon(SVGAsset asset, Color? colour = null)
        {
            SetIcon(asset, _headerIcon, colour);
        }

        /// <summary>
        /// A given colour overrides the theme default. NONE hides both the header and the message
        /// icon, not just the header.
        /// </summary>
        public void SetHeaderIcon(POPUP_TYPE headerIconType, Color? colour = null)
        {
            switch (headerIconType)
            {
                case POPUP_TYPE.INFO:
                    SetIcon(_infoIcon, _headerIcon, colour ?? JigUtilities.HexToColor("5465FC"));
                    break;
                case POPUP_TYPE.SUCCESS:
                    SetIcon(_successIcon, _headerIcon, colour ?? JigColors.SUCCESS_700);
                    break;
                case POPUP_TYPE.ERROR:
                    SetIcon(_errorIcon, _headerIcon, colour ?? JigColors.ALERT_700);
                    break;
                case POPUP_TYPE.NONE:
                    _messageIcon.gameObject.SetActive(false);
                    _headerIcon.gameObject.SetActive(false);
                    break;
                default:
                {
                    Debug.LogError("Failed to find matching icon for POPUP_TYPE");
                    break;
                }
            }
        }

        /// <summary>
        /// A null sprite clears the image and hides its object. A non-null sprite shows it.
        /// </summary>
        public void SetMessageImage(Sprite asset)
        {
            _messageImage.sprite = asset;
            _messageImage.gameObject.SetActive(asset);
        }

        public void SetMessageImageOverlay(Sprite asset)
        {
            _messageImageOverlay.sprite = asset;
            _messageImageOverlay.gameObject.SetActive(asset);
        }

        /// <summary>
        /// Applies the serialized sizes: the panel width plus the title, message, info, input field
        /// and button font sizes.
        /// </summary>
        protected void SetUISizes()
        {
            _rect.sizeDelta = new Vector2(_popupWidth, _rect.sizeDelta.y);
            _title.fontSize = _headerTextSize;
            _message.fontSize = _contentTextSize;
            _info.fontSize = _callToActionTextSize;

            // The input field is optional in the prefab, so its sizes are set only when it is
            // assigned.
            if (_inputField)
            {
                _inputField.pointSize = _inputFieldTextSize;
                _inputFieldStatus.fontSize = _inputFieldTextSize;
            }

            // Sizes button labels in slot order and stops at the first empty slot. For example, if
            // slot 1 is null, slot 2 keeps its prefab font size.
            for (int i = 0; i < _buttons.Length; i++)
            {
                if (_buttons[i] == null)
                {
                    return;
                }

                _buttons[i].GetComponentInChildren<TextMeshProUGUI>().fontSize = _buttonTextSize;
                LayoutElement layout = _buttons[i].GetComponent<LayoutElement>();
            }
        }

        /// <summary>
        /// Also makes the input field visible. With autoSizing the text shrinks between 25 and 30
        /// points; without it, any earlier auto-size settings stay as they were.
        /// </summary>
        public void SetInputField(string placeHolder, string text = null, string label = null, bool readOnly = false, bool autoSizing = false)
        {
            _inputField.readOnly = readOnly;

            if (autoSizing)
            {
                _inputField.textComponent.fontSizeMin = 25;
                _inputField.textComponent.fontSizeMax = 30;
                _inputField.textComponent.enableAutoSizing = true;
            }

            _inputField.text = text;
            _inputField.gameObject.SetActive(true);
            _inputField.placeholder.GetComponent<TextMeshProUGUI>().text = placeHolder;
            // A null or empty label hides the label object instead of showing blank text.
            if (label.IsNullOrEmpty())
            {
                _inputFieldLabel.gameObject.SetActive(false);
            }
            else
            {
                _inputFieldLabel.text = label;
                _inputFieldLabel.gameObject.SetActive(true);
                
            }
        }
        
        public void SetInputFieldState(SelectableStateTransition.SelectionState state)
        {
            _inputField.SetState(state, true, "", false);
        }
        
        public void SetInputFieldValidationLogic(SimpleInputField.ValidateInputDelegate validationDelegate)
        {
            _inputField.ValidationLogic = validationDelegate;
        }

        public void SetInputFieldCharacterValidation(TMP_InputField.OnValidateInput characterValidation)
        {
            _inputField.onValidateInput = characterValidation;
        }

        public InputValidationResult ValidateInputField()
        {
            return _inputField.Validate();
        }

        /// <summary>
        /// The status label is shown only for non-empty text. With disableOnTextChanged true, the
        /// next edit hides it again through OnInputFieldValueChanged.
        /// </summary>
        public void SetInputFieldStatus(string text, bool disableOnTextChanged = true)
        {
            _inputFieldStatus.text = text;
            _inputFieldStatus.gameObject.SetActive(!text.IsNullOrEmpty());
            _disableInputFieldStatusOnTextChanged = disableOnTextChanged;
        }

        /// <summary>
        /// Registered on the input field's onValueChanged in Awake.
        /// </summary>
        public void OnInputFieldValueChanged(string value)
        {
            if (_disableInputFieldStatusOnTextChanged)
            {
                _inputFieldStatus.gameObject.SetActive(false);
            }
        }

        public void SetSpriteAssets(TMP_SpriteAsset spriteAsset)
        {
            _message.spriteAsset = spriteAsset;
        }

        /// <summary>
        /// If more buttons are passed than there are footer slots, it logs an error and returns
        /// before any animation runs, so the popup stays at scale zero and unseen. Alpha is reset
        /// to 0 so the fade always starts from transparent. Scale and fade both run for 0.4 s.
        /// </summary>
        public void Show(params NewPopupButton[] popupButtons)
        {
            if (popupButtons.Length > _buttons.Length)
            {
                Debug.LogError("A popup can get 3 buttons max");
                return;
            }

            HideButtons(_buttons);
            InitialiseButtons(_buttons, popupButtons);

            _globalCanvasGroup.alpha = 0f;

            _rect.DOScale(1, .4f).SetEase(_showingCurve);
            _globalCanvasGroup.DOFade(1, .4f);
        }

        /// <summary>
        /// Too many buttons only logs an error here. The loop still binds the first slots and logs
        /// once for each extra button; for example, 4 buttons into 3 slots binds 3 and logs once.
        /// It replaces _initialisedPopupButtons, which changes the set that SetPopupState acts on.
        /// </summary>
        private void InitialiseButtons(SimpleButton[] buttonsToInitialise, params NewPopupButton[] newButtons)
        {
            if (newButtons != null && newButtons.Length > buttonsToInitialise.Length)
            {
                Debug.LogError("You have created too many buttons for this popup!");
            }
            
            _initialisedPopupButtons = newButtons;
            
            HideButtons(buttonsToInitialise);
            // This loop reads newButtons.Length, so newButtons must not be null.
            for (int i = 0; i < newButtons.Length; i++)
            {
                if (i < buttonsToInitialise.Length)
                {
                    newButtons[i].InitPanelButton(this, buttonsToInitialise[i], DefaultHideOnButtonClick);
                }
                else
                {
                    Debug.Log("Tried to add too many buttons to the PopupPanelControllerV2.");
                }
            }
        }

        private void HideButtons(SimpleButton[] buttonsToHide)
        {
            foreach (SimpleButton button in buttonsToHide)
            {
                button.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides the popup without checking _dismissable. CreatePopup already hides this button
        /// when the popup is not dismissable.
        /// </summary>
        public void OnExitButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// Closes the popup only when background dismissal is allowed and the popup is dismissable.
        /// Loading turns HideOnExternClick off, so clicks are ignored until another state turns it
        /// back on.
        /// </summary>
        public void OnBackgroundButtonClicked()
        {
            if (!HideOnExternClick || !_dismissable)
            {
                return;
            }

            Hide();
        }

        /// <summary>
        /// Any value without its own case is treated as Normal. OnPopupStateChanged fires after the
        /// controls are updated.
        /// </summary>
        public void SetPopupState(POPUP_STATE state)
        {
            switch (state)
            {
                case POPUP_STATE.Normal:
                    SetControlStates(SelectableStateTransition.SelectionState.Normal);
                    break;
                case POPUP_STATE.Loading:
                    SetControlStates(SelectableStateTransition.SelectionState.Loading);
                    break;
                case POPUP_STATE.Success:
                    SetControlStates(SelectableStateTransition.SelectionState.Success);
                    break;
                case POPUP_STATE.Failed:
                    SetControlStates(SelectableStateTransition.SelectionState.Failure);
                    break;
                default:
                    SetControlStates(SelectableStateTransition.SelectionState.Normal);
                    break;
            }

            OnPopupStateChanged?.Invoke(state);
        }

        /// <summary>
        /// Loading and Disabled lock the exit button, background click and input field. Primary
        /// buttons take the given state and all other buttons become Disabled. Success and Failure
        /// unlock dismissal but keep the input field locked: primary buttons show the result and
        /// the rest return to Normal. Only Normal makes the input field interactable again, so
        /// Loading then Success leaves it locked until SetPopupState(Normal) is called.
        /// </summary>
        private void SetControlStates(SelectableStateTransition.SelectionState state)
        {
            switch (state)
            {
                case (SelectableStateTransition.SelectionState.Disabled):
                case (SelectableStateTransition.SelectionState.Loading):
                    _exitButton.interactable = false;
                    HideOnExternClick        = false;
                    if (_inputField) _inputField.interactable = false;
                    
                    foreach (NewPopupButton popupButton in _initialisedPopupButtons)
                    {
                        popupButton.SetState(popupButton.IsPrimary ? 
                            state : 
                            SelectableStateTransition.SelectionState.Disabled);
                    }
                    
                    break;

                case (SelectableStateTransition.SelectionState.Success):
                case (SelectableStateTransition.SelectionState.Failure):
                    _exitButton.interactable = true;
                    HideOnExternClick        = true;
                    if (_inputField) _inputField.interactable = false;
                    
                    foreach (NewPopupButton popupButton in _initialisedPopupButtons)
                    {
                        popupButton.SetState(popupButton.IsPrimary ? 
                            state : 
                            SelectableStateTransition.SelectionState.Normal, false);
                    }
                    
                    break;

                case (SelectableStateTransition.SelectionState.Normal):
                default:
                    _exitButton.interactable = true;
                    HideOnExternClick        = true;
                    if (_inputField) _inputField.interactable = true;
                    
                    foreach (NewPopupButton popupButton in _initialisedPopupButtons)
                    {
                        popupButton.SetState(state);
                    }
                    break;
            }
        }

        /// <summary>
        /// Scale and fade both take 0.2 s. Destroying this component on completion triggers
        /// OnDestroy, which destroys the GameObject. OnHide is invoked right away, before the
        /// animation ends.
        /// </summary>
        public void Hide()
        {
            _rect.DOScale(0, .2f).SetEase(_hidingCurve).OnComplete(() =>
            {
                Destroy(this);
            });
            _globalCanvasGroup.DOFade(0, .2f);

            OnHide?.Invoke();
        }

        /// <summary>
        /// Tints the message icon, not the header icon, for each theme. NONE hides both icons, and
        /// an unknown value only logs an error.
        /// </summary>
        private void SetIconTheme(POPUP_TYPE iconType)
        {
            switch (iconType)
            {
                case POPUP_TYPE.INFO:
                    SetIcon(_infoIcon, _messageIcon, JigUtilities.HexToColor("657EFF"));
                    break;
                case POPUP_TYPE.SUCCESS:
                    SetIcon(_successIcon, _messageIcon, Color.green);
                    break;
                case POPUP_TYPE.ERROR:
                    SetIcon(_errorIcon, _messageIcon, Color.red);
                    break;
                
                case POPUP_TYPE.NONE:
                    _messageIcon.gameObject.SetActive(false);
                    _headerIcon.gameObject.SetActive(false);
                    break;
                
                default:
                {
                    Debug.LogError("Failed to find matching icon for POPUP_TYPE");
                    break;
                }
            }
        }

        /// <summary>
        /// A null colour keeps the image's current colour. The image object is always activated,
        /// even when newImage is null.
        /// </summary>
        private void SetIcon(SVGAsset newImage, SVGImage imageToSet, Color? colourTheme)
        {
            imageToSet.vectorGraphics = newImage;

            if (colourTheme.HasValue)
            {
                imageToSet.color = colourTheme.Value;
            }

            imageToSet.gameObject.SetActive(true);
        }

        /// <summary>
        /// Destroying only this component, as Hide does, still removes the whole panel object
        /// through this call.
        /// </summary>
        protected void OnDestroy()
        {
            Destroy(this.gameObject);
        }

        /// <summary>
        /// Clears the dropdown and rebuilds both option lists in parallel, so dropdown index i
        /// matches _dropdownOptions[i]. The options list must contain at least one entry, because
        /// the first option's callback is read at the end. That callback is stored but not invoked.
        /// </summary>
        public void CreateDropdown(List<DropdownOption> options, Action<int> onValueChangedCallback)
        {
            _dropdown.gameObject.SetActive(true);

            _dropdown.ClearOptions();
            _dropdownOptions = new List<DropdownOption>();

            foreach (DropdownOption option in options)
            {
                _dropdown.options.Add(new TMP_Dropdown.OptionData(option.Text));
                _dropdownOptions.Add(option);
            }

            // Set a scroll height based on device type
            RectTransform viewportRect = _dropdownSizeObject.GetComponent<RectTransform>();

            DeviceCategory currentDevice = JigSingleton<GameManager>.Instance.CurrentDevice;
            // An unset DeviceCategory is treated as desktop and gets the taller 512 viewport. Any
            // other device gets the mobile height.
            if (currentDevice == default(DeviceCategory) || currentDevice == DeviceCategory.Desktop)
            {
                viewportRect.sizeDelta = new Vector2(viewportRect.sizeDelta.x, _dropdownMaxHeightDesktop);
            }
            else
            {
                viewportRect.sizeDelta = new Vector2(viewportRect.sizeDelta.x, _dropdownMaxHeightMobile);
            }

            // Add a listener to OnDropdownValueChange
            TMP_Dropdown.DropdownEvent dropDownEvent = new TMP_Dropdown.DropdownEvent();
            dropDownEvent.AddListener(OnDropdownValueChange);
            _dropdown.onValueChanged = dropDownEvent;

            _currentDropdownAction                   = _dropdownOptions[0].Callback;
            _onDropdownValueChangedCallback = onValueChangedCallback;
        }

        /// <summary>
        /// Any index in range updates the current action and then notifies the caller's callback.
        /// An out-of-range index logs an error and keeps the previous action.
        /// </summary>
        private void OnDropdownValueChange(int optionIndex)
        {
            if (optionIndex < _dropdownOptions.Count && optionIndex >= 0)
            {
                // Dropdown action on selection in the drop down list
                _currentDropdownAction = _dropdownOptions[optionIndex].Callback;

                _onDropdownValueChangedCallback?.Invoke(optionIndex);

            }
            else
            {
                Debug.LogError("Indexed a dropdown option out of range.");
            }
        }

        /// <summary>
        /// Goes through the dropdown's value setter. When the index differs from the current one,
        /// that raises onValueChanged and so OnDropdownValueChange.
        /// </summary>
        public void SelectDropdownOption(int optionIndex)
        {
            _dropdown.value = optionIndex;
        }

        /// <summary>
        /// Opens the generic upgrade popup held by the main canvas controller of the UIController
        /// singleton.
        /// </summary>
        public void OnUpgradeLinkClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "");
        }
    }
}
