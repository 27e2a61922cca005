using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace QuanoRen.UI
{
    public class PopupPanelController : MonoBehaviour
    {
        [SerializeField] private float _popupWidth_IPAD = 650f;
        [SerializeField] private float _popupWidth_IPHONE = 750f;

        [SerializeField] private GameObject _popup = null;

        [SerializeField] private CanvasGroup _globalCanvasGroup = null;
        [SerializeField] private Image _backgroundButtonImage = null;
        [SerializeField] private Image _image = null;
        [SerializeField] private ScrollRect _contentScrollRect = null;
        [SerializeField] private LayoutElement _contentLayoutElement = null;
        [SerializeField] private TextMeshProUGUI _title = null;
        [SerializeField] private TextMeshProUGUI _text = null;
        [SerializeField] private TMP_SpriteAsset _jigIcons = null;

        [SerializeField] private OpenHyperLinks _hyperLinkOpener = null;

        [SerializeField] private TMP_InputField _inputField = null;
        [SerializeField] private TextMeshProUGUI _inputFieldStatus = null;
        private bool _disableInputFieldStatusOnTextChanged = false;

        [SerializeField] private Button[] _buttons = null;
        public bool HideOnExternClick = true;
        public bool DefaultHideOnButtonClick = true;

        [SerializeField] private AnimationCurve _showingCurve = null;
        [SerializeField] private AnimationCurve _hidingCurve = null;

        private RectTransform _rect = null;
        public string Title
        {
            get => _title.text;
            set => _title.text = value;
        }

        public string Text
        {
            get => _text.text;
            set => _text.text = value;
        }

        public string InputValue
        {
            get => _inputField.text;
        }

        public Action OnHide;

        private void Awake()
        {
            _rect = _popup.GetComponent<RectTransform>();
            _rect.transform.localScale = Vector3.zero;

            _image.gameObject.SetActive(false);

            _inputField.gameObject.SetActive(false);
            _inputField.onValueChanged.AddListener(OnInputFieldValueChanged);
        }

        private void Update()
        {
            if (_contentScrollRect.content.hasChanged)
            {
                _contentLayoutElement.preferredHeight = _contentScrollRect.content.rect.height;
            }
        }

        private void SetForDevice(DeviceCategory deviceCategory)
        {
            _rect.sizeDelta = new Vector2(
                    (deviceCategory == DeviceCategory.Ipad || deviceCategory == DeviceCategory.Desktop) ? _popupWidth_IPAD : _popupWidth_IPHONE,
                    _rect.sizeDelta.y
                );
        }

        /// <summary>
        /// Create an inputfield in the popup
        /// </summary>
        /// <param name="placeHolder">The text shown in the input field in greyed color</param>
        /// <param name="text">The text that's currently in the input field</param>
        /// <param name="readOnly">Set to true if the input field should be read only</param>
        public void SetInputField(string placeHolder, string text = null, bool readOnly = false, bool autoSizing = false)
        {
            if (!string.IsNullOrEmpty(text))
            {
                _inputField.readOnly = readOnly;
                if (autoSizing)
                {
                    _inputField.textComponent.fontSizeMin = 25;
                    _inputField.textComponent.fontSizeMax = 30;
                    _inputField.textComponent.enableAutoSizing = true;
                }
                _inputField.text = text;
            }

            _inputField.gameObject.SetActive(true);
            _inputField.placeholder.GetComponent<TextMeshProUGUI>().text = placeHolder;
        }

        /// <summary>
        /// Sets the status text of the inputfield. Usually used to tell the player that they have to type in something
        /// </summary>
        /// <param name="text">The status text</param>
        /// <param name="disableOnTextChanged">Disable the status text when the player has typed in something</param>
        public void SetInputFieldStatus(string text, bool disableOnTextChanged = true)
        {
            _inputFieldStatus.text = text;
            _inputFieldStatus.gameObject.SetActive(!StringExtensions.IsNullOrEmpty(text));
            _disableInputFieldStatusOnTextChanged = disableOnTextChanged;
        }

        /// <summary>
        /// Sets the popup image
        /// </summary>
        /// <param name="image">The image which will be shown in the popup</param>
        public void SetImage(Sprite image)
        {
            _image.sprite = image;
            _image.gameObject.SetActive(image != null);
        }

        /// <summary>
        /// Sets the popup text sprite assets (ex.: jig icons)
        /// </summary>
        /// <param name="spriteAsset">The sprite asset which will be used to replace tags in the popup</param>
        public void SetSpriteAssets(TMP_SpriteAsset spriteAsset)
        {
            _text.spriteAsset = spriteAsset;
        }

        /// <summary>
        /// Sets the jig icons as a sprite asset
        /// </summary>
        public void UseJigIconsSprites()
        {
            SetSpriteAssets(_jigIcons);
        }

        /// <summary>
        /// Show the popup. Can display up to 3 buttons
        /// Note: The first button will appear on the right side!
        /// Also: The popup will automatically be hidden when a button has been clicked
        /// </summary>
        /// <param name="popupButtons">The buttons which will be shown with custom text, listeners and colors</param>
        public void Show(params LegacyPopupButton[] popupButtons)
        {
            if (popupButtons != null && popupButtons.Length > _buttons.Length)
            {
                Debug.LogError("A popup can get 3 buttons max");
                return;
            }

            // No buttons? Then we'll just add one to close the popup
            if (popupButtons == null || popupButtons.Length == 0)
            {
                popupButtons = new LegacyPopupButton[] { new LegacyPopupButton("Ok", null, true) };
            }

            for(int i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].gameObject.SetActive(i < popupButtons.Length);

                // If there are valid buttons then setup them
                if(i < popupButtons.Length)
                    SetButton(i, popupButtons[i],DefaultHideOnButtonClick);
            }

            _globalCanvasGroup.alpha = 0.0f;

            _rect.DOScale(1f, 0.4f).SetEase(_showingCurve);
            _globalCanvasGroup.DOFade(1f, 0.4f);
        }

        /// <summary>
        /// Sets a button up
        /// </summary>
        /// <param name="index">The index of the button which should be setup (bounds: 0 - buttons.lenght -1)</param>
        /// <param name="popupButton">The popup button data which contains the text, click action and the color setting </param>
        /// <param name="hidePanelOnClick">If set to true the popup panel will be hidden automatically when the player clicks on it </param>
        private void SetButton(int index, LegacyPopupButton popupButton, bool hidePanelOnClick = true)
        {
            _buttons[index].onClick.RemoveAllListeners();
            _buttons[index].onClick.AddListener(() =>
            {
                popupButton.Action?.Invoke();

                if (hidePanelOnClick)
                    Hide();
            });

            var text = _buttons[index].GetComponentInChildren<TMP_Text>();
            if (text != null)
            {
                text.text = popupButton.Text;

                if (popupButton.Primary)
                {
                    if(text.styleSheet != null)
                    {
                        var style = text.styleSheet.GetStyle("Copy Bold");
                        if (style != null)
                        {
                            text.textStyle = style;
                            return;
                        }
                    }

                    text.fontStyle = FontStyles.Bold;
                }
            }
        }

        /// <summary>
        /// Change the text alignment of the popup text
        /// </summary>
        /// <param name="alignment">The new alignment of the text</param>
        public void SetTextAlignment(TextAlignmentOptions alignment)
        {
            _text.alignment = alignment;
        }

        public void Hide()
        {
            _rect.DOScale(0f, 0.2f).SetEase(_hidingCurve).OnComplete(() =>
            {
                Destroy(this);
            });
            _globalCanvasGroup.DOFade(0f, 0.2f);

            OnHide?.Invoke();
        }

        public void OnInputFieldValueChanged(string value)
        {
            if (_disableInputFieldStatusOnTextChanged)
            {
                _inputFieldStatus.gameObject.SetActive(false);
            }
        }

        public void OnBackgroundButtonClicked()
        {
            if (!HideOnExternClick)
                return;

            Hide();
        }

        public static PopupPanelController CreatePopup(string title = "", string text = "", GameObject linkFunctionTarget = null)
        {
            var popup = Instantiate(JigSingleton<UIController>.Instance.PopupPanel, JigSingleton<UIController>.Instance.MainCanvas.transform).GetComponent<PopupPanelController>();
            popup.Title = title;
            popup._title.gameObject.SetActive(!StringExtensions.IsNullOrEmpty(title));
            popup.Text = text;
            popup._text.gameObject.SetActive(!StringExtensions.IsNullOrEmpty(text));
            popup._hyperLinkOpener.FunctionTarget = linkFunctionTarget;
            popup.SetForDevice(JigSingleton<GameManager>.Instance.CurrentDevice);
            return popup;
        }

        private void OnDestroy()
        {
            Destroy(this.gameObject);
        }
    }

    public struct LegacyPopupButton
    {
        public string Text;
        public Action Action;
        public bool Primary;

        /// <summary>
        /// Popup button which can be added to the popup
        /// Can be a primary button or other button with different style
        /// </summary>
        /// <param name="text">The button text</param>
        /// <param name="action">The button callback action</param>
        /// <param name="primary">Set this to true if it's a primary button</param>
        public LegacyPopupButton(string text, Action action = null, bool primary = false)
        {
            Text = text ?? string.Empty;
            Action = action != null ? new Action(action) : null;
            Primary = primary;
        }
    }
}
