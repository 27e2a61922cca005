/*
 * Final-touches panel where the user can name the project, add a thumbnail, share it, quit or save
 * and quit. Start sizes fonts, layout heights and panel width for the device. Show rebuilds the
 * name field and thumbnail button from the current project metadata, then fades and scales the
 * panel in. Hide animates it out and deactivates the object when done. Each of the two controls
 * has an editable look and a done look. A named project shows its name read-only with the OK icon,
 * and an existing thumbnail makes the button non-interactable with the OK icon. ApplyTheme updates
 * the primary color used by these states.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace QuanoRen.UI
{
    public class FinalTouchesPanelController : MonoBehaviour, IStylableUI
    {
        [SerializeField] private float _appearDuration = 0.3f;
        [SerializeField] private RectTransform _popupRect = null;
        [SerializeField] private AnimationCurve _appearCurve = null;
        [SerializeField] private CanvasGroup _canvasGroup = null;

        [SerializeField] private Button _thumbnailButton = null;
        [SerializeField] private Button _shareJigButton = null;
        [SerializeField] private TMP_InputField _jigNameInputField = null;
        [SerializeField] private TextMeshProUGUI _subtitleText = null;
        [SerializeField] private TextMeshProUGUI _thumbnailButtonText = null;
        [SerializeField] private SVGImporter.SVGImage _jigNameInputfieldBackgroundImage = null;
        [SerializeField] private SVGImporter.SVGImage _jigNameInputfieldBorderImage = null;
        [SerializeField] private SVGImporter.SVGImage _thumbnailButtonBorderImage = null;
        [SerializeField] private Image _jigNameInputfieldIconImage = null;
        [SerializeField] private Image _thumbnailButtonIconImage = null;
        [SerializeField] private Sprite _editIcon = null;
        [SerializeField] private Sprite _photoIcon = null;
        [SerializeField] private Sprite _okIcon = null;
        [SerializeField] private Sprite _loadingIcon = null;
        [SerializeField] private Color _primaryColor;
        [SerializeField] private Color _selectedColor;
        [SerializeField] private Color _jigNameInputFieldContentColor;
        [SerializeField] private Color _jigNameInputFieldBaseTextColor;
        [SerializeField] private Color _buttonContentLoadingColor;

        /// <summary>
        /// The _IPAD values serve both iPad and Desktop, and every other device category uses the
        /// _IPHONE set.
        /// </summary>
        [SerializeField] private float _titleSize_IPAD = 0.0f;
        [SerializeField] private float _textSize_IPAD = 0.0f;
        [SerializeField] private int _inputFieldHeight_IPAD;
        [SerializeField] private int _buttonHeight_IPAD;
        [Header("Ipad")]
        [Header("Settings for devices")]
        [SerializeField] private float _popupWidth_IPAD = 600.0f;

        [SerializeField] private float _titleSize_IPHONE = 0.0f;
        [SerializeField] private float _textSize_IPHONE = 0.0f;
        [SerializeField] private int _inputFieldHeight_IPHONE;
        [SerializeField] private int _buttonHeight_IPHONE;
        [Header("Iphone")]
        [SerializeField] private float _popupWidth_IPHONE = 750;

        [Header("References")]
        [SerializeField] private TextMeshProUGUI _titleText = null;
        [SerializeField] private TextMeshProUGUI[] _texts = null;
        [SerializeField] private LayoutElement _buttonsLayoutElement = null;
        [SerializeField] private LayoutElement _nameInputFieldLayoutElement = null;
        [SerializeField] private LayoutElement _thumbnailButtonLayoutElement = null;
        [SerializeField] private LayoutElement _shareJigButtonLayoutElement = null;
        [SerializeField] private Graphic[] _primaryGraphics = null;

        /// <summary>
        /// Set at the start of Show and Hide, not when the animation finishes, so IsVisible is
        /// already false while the hide tween still runs.
        /// </summary>
        private bool _isVisible = false;
        public bool IsVisible => _isVisible;

        private void Start()
        {
            // Device layout is applied once here. Show does not apply it again.
            SetForDevice(JigSingleton<GameManager>.Instance.CurrentDevice);
        }

        private void SetForDevice(DeviceCategory deviceCategory)
        {
            if (deviceCategory == DeviceCategory.Ipad || deviceCategory == DeviceCategory.Desktop)
            {
                _titleText.fontSize = _titleSize_IPAD;
                for (int i = 0; i < _texts.Length; i++)
                {
                    _texts[i].fontSize = _textSize_IPAD;
                }
                _buttonsLayoutElement.preferredHeight = _buttonHeight_IPAD;
                _nameInputFieldLayoutElement.preferredHeight = _inputFieldHeight_IPAD;
				// The thumbnail and share buttons take the input-field height, not the button
				// height.
				_thumbnailButtonLayoutElement.preferredHeight = _inputFieldHeight_IPAD;
				_shareJigButtonLayoutElement.preferredHeight = _inputFieldHeight_IPAD;
                _popupRect.sizeDelta = new Vector2(_popupWidth_IPAD, _popupRect.sizeDelta.y);
            }
            else
            {
                _titleText.fontSize = _titleSize_IPHONE;
                for (int i = 0; i < _texts.Length; i++)
                {
                    _texts[i].fontSize = _textSize_IPHONE;
                }
                _buttonsLayoutElement.preferredHeight = _buttonHeight_IPHONE;
                _nameInputFieldLayoutElement.preferredHeight = _inputFieldHeight_IPHONE;
                _thumbnailButtonLayoutElement.preferredHeight = _inputFieldHeight_IPHONE;
				_shareJigButtonLayoutElement.preferredHeight = _inputFieldHeight_IPHONE;
                _popupRect.sizeDelta = new Vector2(_popupWidth_IPHONE, _popupRect.sizeDelta.y);
            }
        }

        public void Show()
        {
            _isVisible = true;

            // Scale is zeroed before activation, so the panel is not drawn at full size before the
            // grow tween starts.
            _popupRect.localScale = new Vector3(0.0f, 0.0f, 0.0f);
            gameObject.SetActive(true);

            // Both controls are rebuilt on every Show, since the name or thumbnail may have
            // changed while the panel was hidden.
            SetupJigNameInputField();
            SetupThumbnailButton();

            _canvasGroup.alpha = 0.0f;
            _canvasGroup.DOFade(1.0f, _appearDuration);
            _popupRect.DOScale(1.0f, _appearDuration).SetEase(_appearCurve);
        }

        public void Hide()
        {
            _isVisible = false;

            _canvasGroup.DOFade(0.0f, _appearDuration);
            // The object is deactivated only in the completion callback, after the scale reaches
            // zero. _popupRect.transform is the same object as _popupRect.
            _popupRect.transform.DOScale(0.0f, _appearDuration).SetEase(_appearCurve).OnComplete(() =>
            {
                gameObject.SetActive(false);
            });
        }

        private void SetupJigNameInputField()
        {
            // With no custom name, the field is cleared and editable, so the "Untitled"
            // placeholder set in OnEnable shows.
            if (!DataManager.JigMetaData.HasCustomName)
            {
                _jigNameInputField.interactable = true;
                _jigNameInputField.text = string.Empty;
                _jigNameInputField.textComponent.color = _jigNameInputFieldBaseTextColor;
                _jigNameInputfieldIconImage.sprite = _editIcon;
                _jigNameInputfieldBackgroundImage.enabled = true;
                _jigNameInputfieldBorderImage.gameObject.SetActive(false);
                _jigNameInputfieldIconImage.color = _jigNameInputFieldContentColor;
            }
            else
            {
                _jigNameInputField.text = JigSingleton<DataManager>.Instance.JigData.JigMetaData.ProjectName;
                _jigNameInputField.textComponent.color = _selectedColor;
                _jigNameInputfieldIconImage.sprite = _okIcon;
                _jigNameInputfieldBackgroundImage.enabled = false;
                _jigNameInputfieldBorderImage.gameObject.SetActive(true);
                _jigNameInputfieldIconImage.color = _selectedColor;

                // The text and colors apply now, but the coroutine makes the field
                // non-interactable only at the end of the frame.
                StartCoroutine(CWaitAndDisable(_jigNameInputField));
            }
        }

        private System.Collections.IEnumerator CWaitAndDisable(Selectable selectable)
        {
            yield return new WaitForEndOfFrame();

            selectable.interactable = false;
        }

        private void SetupThumbnailButton()
        {
            // Any loading animation left by WaitForThumbnail is stopped and the icon rotation
            // reset before the normal or done state is drawn.
            _thumbnailButtonIconImage.rectTransform.DOKill(false);
            _thumbnailButtonIconImage.rectTransform.eulerAngles = new Vector3(0f, 0f, 0f);

            if (!JigSingleton<DataManager>.Instance.JigData.JigMetaData.ThumbnailExists())
            {
                _thumbnailButton.interactable = true;
                _thumbnailButtonIconImage.sprite = _photoIcon;
                _thumbnailButtonIconImage.color = _primaryColor;
                _thumbnailButtonText.color = _primaryColor;
                _thumbnailButtonBorderImage.color = _primaryColor;
            }
            else
            {
                _thumbnailButton.interactable = false;
                _thumbnailButtonIconImage.sprite = _okIcon;
                _thumbnailButtonIconImage.color = _selectedColor;
                _thumbnailButtonText.color = _selectedColor;
                _thumbnailButtonBorderImage.color = _selectedColor;
            }
        }

        /// <summary>
        /// Loading state. The button stays locked with _loadingIcon until SetupThumbnailButton runs
        /// again, either on an upload-finished event for this project or on the next Show.
        /// </summary>
        private void WaitForThumbnail()
        {
            _thumbnailButton.interactable = false;
            _thumbnailButtonIconImage.sprite = _loadingIcon;
            _thumbnailButtonIconImage.color = _primaryColor;
            _thumbnailButtonText.color = _buttonContentLoadingColor;
            _thumbnailButtonBorderImage.color = _buttonContentLoadingColor;
            _thumbnailButtonIconImage.rectTransform.DoLoadingAnimation();
        }

        public void OnJigNameInputFieldEndEdit()
        {
            // Empty text is ignored, so clearing the field keeps the old name. A non-empty name
            // updates the settings label and the metadata, and then the field is rebuilt from the
            // metadata.
            if (!string.IsNullOrEmpty(_jigNameInputField.text))
            {
                JigSingleton<UIController>.Instance.MainCanvasController.JigSettings.NameText = _jigNameInputField.text;
                JigSingleton<DataManager>.Instance.JigData.JigMetaData.ProjectName = _jigNameInputField.text;
                SetupJigNameInputField();
            }
        }

        public void OnThumbnailButtonClicked()
        {
            // The panel hides while the thumbnail overlay is open. The callback shows it again,
            // switches to the loading state when passed true, and then sets the overlay's
            // OnHideAction to null.
            Hide();
            JigSingleton<UIController>.Instance.MainCanvasController.ThumbnailOverlayController.Show((bool x) =>
            {
                Show();
                if (x == true)
                {
                    WaitForThumbnail();
                }
                JigSingleton<UIController>.Instance.MainCanvasController.ThumbnailOverlayController.OnHideAction = null;
            });
        }

        public void OnShareJigButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.SharingPanelController.Show(DataManager.JigMetaData, SharingPanelController.PanelType.Share);
            QuanoRen.Analytics.JigAnalytics.LogShareButtonClicked(DataManager.JigMetaData.Id, DataManager.JigMetaData.ProjectVisibility, "FinalTouchesPanel", sharingWithThirdParty: false, isLocalState: true);
        }

        public void OnQuitButtonClicked()
        {
            Hide();

            JigSingleton<GameManager>.Instance.ExitWorkspace();
        }

        public void OnSaveAndQuitButtonClicked()
        {
            Hide();

            JigSingleton<GameManager>.Instance.SaveAndQuit();
        }

        public void OnBackgroundButtonClicked()
        {
            Hide();
        }

        private void OnUploadThumbnailFinished(object senderJigId, object data)
        {
            // The sender is cast to a string project id. Events for any other project are ignored.
            string responseJigId = (string)senderJigId;

            if (JigSingleton<DataManager>.Instance.JigIdMatches(responseJigId) == false)
            {
                return;
            }

            SetupThumbnailButton();
        }

        private void OnEnable()
        {
            // Refreshed on every enable. Share is shown only when metadata exists and allows
            // sharing.
            _jigNameInputField.placeholder.GetComponent<TextMeshProUGUI>().text = "Untitled";
            _shareJigButton.gameObject.SetActive(DataManager.JigMetaData != null && DataManager.JigMetaData.CanShareJig());
            EventManager.StartListening(Events.UploadThumbnailFinished, OnUploadThumbnailFinished);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.UploadThumbnailFinished, OnUploadThumbnailFinished);
            // Stops the loading animation on the icon so it does not carry on while the panel is
            // disabled.
            _thumbnailButtonIconImage.rectTransform.DOKill(false);
        }

        public void ApplyTheme(JigUIStyle theme)
        {
            // Only the stored color and _primaryGraphics change now. The thumbnail button picks up
            // the new color the next time its state is drawn.
            _primaryColor = theme.GetColor(StyleColor.Color1);

            if (_primaryGraphics != null)
            {
                foreach (Graphic graphic in _primaryGraphics)
                {
                    graphic.color = _primaryColor;
                }
            }
        }
    }
}
