/*
 * Runs the full QR code panel for a Jig. SetJigMetaData loads the code texture from the server, or
 * reuses the current texture when its name matches the Jig id, and fades it in. Show and Hide run
 * a DOTween sequence that fades and slides the panel in, or fades its background out. The share,
 * copy and save buttons pass the texture to GameManager, then flash a success or error message
 * over the code and log analytics. While enabled, the panel also hides itself when a Jig begins
 * loading.
 */
using System;
using DG.Tweening;
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class QRCodePanelController : MonoBehaviour, IStylableUI
    {
        [SerializeField] private RawImage _QRCodeImage;

        [Space, Header("Branding Elements")]
        [SerializeField] private Image _tenantLogoImage;
        [SerializeField] private Image _backgroundColor;

        [Header("Fade Elements")] 
        [SerializeField] private CanvasGroup _interactiveItemsGroup;
        [SerializeField] private CanvasGroup _backgroundGroup;
        [SerializeField] private CanvasGroup _qrCodeGroup;

        [Space]
        [SerializeField] private CanvasGroup _errorMessageGroup;
        [SerializeField] private CanvasGroup _successMessageGroup;

        [Header("Text Messages")]
        [SerializeField] private TextMeshProUGUI _errorMessageLabel;
        [SerializeField] private TextMeshProUGUI _successMessageLabel;

        [Header("Buttons")]
        [SerializeField] private Button _shareQRCodeButton;
        [SerializeField] private Button _copyQRCoddeButton;
        [SerializeField] private Button _saveAsImageButton;

        [Space]
        [SerializeField] private Button _backButton;
        
        [Header("Animated Transforms")]
        [SerializeField] private RectTransform _qrCodeTransform;
        [SerializeField] private RectTransform _sidePanelTransform;

        [Space, Header("Animation Settings")]
        [SerializeField] private float _startingYPositionAnimateIn = -200.0f;
        [SerializeField] private Ease _animateInEaseSetting = Ease.OutQuad;
        [Space]
        [SerializeField] private float _buttonTargetSpacing = 40.0f;
        
        [Header("Fade Settings")]
        [SerializeField] private float _fadeInBackgroundDuration = 0.3f;
        [SerializeField] private float _fadeInButtonsDuration = 0.3f;
        [Space]
        [SerializeField] private float _fadeOutPanelDuration = 0.3f;
        [Space]
        [SerializeField] private float _fadeQRCodeDuration = 0.4f;

        [Header("Branding Settings")]
        [SerializeField] private Sprite _defaultLogo;
        [SerializeField] private StyleImage _stylisedImage;
        [SerializeField] private StyleColor _stylisedColor;
        [Header("Messages")]
        [SerializeField] private string _onCopySuccessMessage = "Copied to clipboard";
        [SerializeField] private string _onSavedSuccessMessage = "QR code saved!";
        
        /// <summary>
        /// Set by SetJigMetaData. The button callbacks read its Id for their analytics logs.
        /// </summary>
        private JigMetaData _jigMetaData;

        private void Awake()
        {
            // Puts every group in its hidden starting layout and moves both transforms to their
            // start positions before the first Show.
            SetupForFadeInTransition();

            _backButton.onClick.AddListener(Hide);
            
            // Only the save button is left visible. The share and copy handlers stay wired to
            // their buttons but are reachable only if those buttons are shown.
            _shareQRCodeButton.gameObject.SetActive(false);
            _copyQRCoddeButton.gameObject.SetActive(false);
            _saveAsImageButton.gameObject.SetActive(true);
        }

        public void SetJigMetaData(JigMetaData jigMetaData)
        {
            _jigMetaData = jigMetaData;
            
            // The current texture is reused only when its name equals the Jig id. With no texture,
            // or a texture from another Jig, a fresh fetch is made and OnGetQRCodeResponse fades
            // it in.
            if (_QRCodeImage.texture == null || _QRCodeImage.texture.name != _jigMetaData.Id)
            {
                JigSingleton<ServerManager>.Instance.GetQRCode(jigMetaData.Id, false, false, OnGetQRCodeResponse);
            }
            else if (_QRCodeImage.texture.name == _jigMetaData.Id)
            {
                // The texture is already loaded, so it only needs to fade in.
                _qrCodeGroup.DOFade(1.0f, _fadeQRCodeDuration);
            }
        }

        public void Show()
        {
            // When no one is logged in, the default logo replaces any themed logo that ApplyTheme
            // set.
            if (!Security.IsLoggedIn())
            {
                _tenantLogoImage.sprite = _defaultLogo;
            }

            FadeQRPanelTransition(true);
        }

        public void Hide()
        {
            // The object is deactivated only in the sequence's final callback, after the
            // background fade-out has played.
            FadeQRPanelTransition(false, () => gameObject.SetActive(false));
        }

        void OnGetQRCodeResponse(bool result, Texture2D qrCode)
        {
            if (result)
            {
                _QRCodeImage.texture = qrCode;
                _qrCodeGroup.DOFade(1.0f, _fadeQRCodeDuration);
            }
            else
            {
                // On a failed fetch the texture is left unchanged and the error group is flashed
                // instead.
                ShowFailureMessage();
            }
        }

        /// <summary>
        /// Sets all five groups to alpha 0 and moves the QR code and side panel down to
        /// _startingYPositionAnimateIn so the fade-in can slide them up to 0. It also activates the
        /// object so the tweens can play.
        /// </summary>
        private void SetupForFadeInTransition()
        {
            _interactiveItemsGroup.alpha = 0.0f;
            _backgroundGroup.alpha = 0.0f;
            _errorMessageGroup.alpha = 0.0f;
            _successMessageGroup.alpha = 0.0f;
            _qrCodeGroup.alpha = 0.0f;
            
            var qrCodePos = _qrCodeTransform.localPosition;
            qrCodePos.y = _startingYPositionAnimateIn;

            _qrCodeTransform.localPosition = qrCodePos;

            var sidePanelPos = _sidePanelTransform.localPosition;
            sidePanelPos.y = _startingYPositionAnimateIn;

            _sidePanelTransform.localPosition = sidePanelPos;

            gameObject.SetActive(true);
        }

        private void FadeQRPanelTransition(bool fadeIn, Action onTransitionComplete = null)
        {
            Sequence sequence = DOTween.Sequence();

            if (fadeIn)
            {
                SetupForFadeInTransition();

                sequence.Append(_backgroundGroup.DOFade(1.0f, _fadeInBackgroundDuration));
                sequence.Append(_interactiveItemsGroup.DOFade(1.0f, _fadeInButtonsDuration));
                // Inserted at 0, so the slide runs alongside the fades. With the defaults, the
                // background fades from 0 to 0.3 s, the buttons fade from 0.3 to 0.6 s, the QR
                // code slides for 0.6 s and the side panel slides for 0.9 s.
                sequence.Insert(0.0f, _qrCodeTransform.DOLocalMoveY(0.0f, _fadeInBackgroundDuration + _fadeInButtonsDuration).SetEase(_animateInEaseSetting));
                sequence.Insert(0.0f, _sidePanelTransform.DOLocalMoveY(0.0f, _fadeInBackgroundDuration + (_fadeInButtonsDuration * 2)).SetEase(_animateInEaseSetting));
            }
            else
            {
                // Fading out touches only the background group. The other groups keep their alpha
                // until the next fade-in resets them.
                sequence.Append(_backgroundGroup.DOFade(0.0f, _fadeOutPanelDuration));
            }
            
            // Appended after the longest tween, so with the defaults the callback runs at 0.9 s on
            // fade-in and at 0.3 s on fade-out.
            sequence.AppendCallback(() =>
            {
                onTransitionComplete?.Invoke();
            });
            
            sequence.Play();
        }

        private void ShowSavedSuccessMessage()
        {
            _successMessageLabel.text = _onSavedSuccessMessage;
            
            ShowResultMessage(_successMessageGroup);
        }

        private void ShowCopySuccessMessage()
        {
            _successMessageLabel.text = _onCopySuccessMessage;
            
            ShowResultMessage(_successMessageGroup);
        }

        private void ShowSharedSuccessMessage()
        {
            _successMessageLabel.text = "Jig QR Code Shared!";
            
            ShowResultMessage(_successMessageGroup);
        }

        private void ShowFailureMessage()
        {
            ShowResultMessage(_errorMessageGroup);
        }

        /// <summary>
        /// The zero-length fade hides the QR image at once, and the message appears at full alpha.
        /// The message holds for 1 s, fades out, and then the image fades back in. With the
        /// defaults this takes 1.8 s in all.
        /// </summary>
        private void ShowResultMessage(CanvasGroup messageGroup)
        {
            _QRCodeImage.DOFade(0.0f, 0.0f);
            messageGroup.alpha = 1.0f;

            Sequence sequence = DOTween.Sequence();
            sequence.AppendInterval(1.0f);
            sequence.Append(messageGroup.DOFade(0.0f, _fadeQRCodeDuration));
            sequence.Append(_QRCodeImage.DOFade(1.0f, _fadeQRCodeDuration));
            
            sequence.Play();
        }
        
        #region Button Methods

        public void OnShareCodeButtonClicked()
        {
            // Each button handler works only once a texture exists. On success it shows its
            // message and logs the Jig id, the activity reported by GameManager and the
            // "QRCodePanel" source. On failure it flashes the error group.
            if (_QRCodeImage.texture != null)
            {
                JigSingleton<GameManager>.Instance.ShareJigQRCode(_QRCodeImage.texture as Texture2D, _jigMetaData, activityType =>
                {
                    ShowSharedSuccessMessage();
                    JigAnalytics.LogQRCodeShared(_jigMetaData.Id, activityType, "QRCodePanel");
                }, ShowFailureMessage);
            }
        }

        public void OnCopyCodeButtonClicked()
        {
            if (_QRCodeImage.texture != null)
            {
                JigSingleton<GameManager>.Instance.CopyJigQRCode(_QRCodeImage.texture as Texture2D, _jigMetaData, activityType =>
                {
                    ShowCopySuccessMessage();
                    JigAnalytics.LogQRCodeShared(_jigMetaData.Id, activityType, "QRCodePanel");
                }, ShowFailureMessage);
            }
        }

        public void OnSaveCodeButtonClicked()
        {
            if (_QRCodeImage.texture != null)
            {
                JigSingleton<GameManager>.Instance.SaveJigQRCode(_QRCodeImage.texture as Texture2D, _jigMetaData, activity =>
                {
                    ShowSavedSuccessMessage();
                    JigAnalytics.LogQRCodeSaved(_jigMetaData.Id, activity, "QRCodePanel");
                }, ShowFailureMessage);
            }
        }

        #endregion

        #region Styling

        public void ApplyTheme(JigUIStyle theme)
        {
            // The logo comes from the theme image keyed by _stylisedImage, and the background uses
            // the theme's Color1. Show can still swap the logo for the default when no one is
            // logged in.
            _tenantLogoImage.sprite = theme.Images[_stylisedImage];
            _backgroundColor.color = theme.GetColor(StyleColor.Color1);
        }

        #endregion

        #region Event Methods

        private void OnJigBeganLoading(object sender, object data)
        {
            Hide();
        }

        #endregion

        private void OnEnable()
        {
            // The panel listens only while enabled, so an inactive panel does not react to a Jig
            // starting to load.
            EventManager.StartListening(Events.JigBeganLoading, OnJigBeganLoading);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.JigBeganLoading, OnJigBeganLoading);
        }
    }
}
