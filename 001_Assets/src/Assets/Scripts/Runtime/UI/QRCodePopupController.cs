/*
 * Shows a popup with the QR code for the current Jig. Every Show fetches the code again, and
 * SetPanel switches the display between loading, normal and error. Show(Action) registers a
 * callback that the next Hide fires and then clears. The refresh button repeats the fetch.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QuanoRen.UI
{
    public class QRCodePopupController : QuanoRen.Core.UI.PopupBase
    {
        #region Nested

        /// <summary>
        /// Each value selects which elements SetPanel shows and which text and border colour it
        /// applies.
        /// </summary>
        public enum State
        {
            Normal,
            Loading,
            Error
        }

        #endregion

        [Header("QR Code popup")]
        [Header("Components:")] 
        [SerializeField] private RawImage _qrCodeImage;
        [SerializeField] private Graphic _qrCodeBorderGraphic;
        [SerializeField] private Image _loadingImage;
        [SerializeField] private Button _refreshButton;
        [SerializeField] private TextMeshProUGUI _descriptionLabel;

        [SerializeField] private string _normalDescriptionText = "Scan the QR code with your device to view your Jig in AR";
        [SerializeField] private string _errorDescriptionText = "An error occurred, please refresh to try again";

        /// <summary>
        /// Collects the callbacks passed to Show(Action). FireHideEvent clears them after invoking
        /// them, so each one runs on a single hide only.
        /// </summary>
        private event Action _onHideEvent;
        
        public override void Show()
        {
            base.Show();
            
            GetQRCode();
        }

        public override void Hide()
        {
            base.Hide();
            
            FireHideEvent();
        }
        
        public void Show(Action onHideCallback)
        {
            _onHideEvent += onHideCallback;
            Show();
        }

        private void GetQRCode()
        {
            // The null-conditional gives a null id when there is no metadata. The tutorial always
            // swaps in a fixed id.
            var id = DataManager.JigMetaData?.Id;
            if (UIController.Instance.TutoController.IsTutorial)
            {
                id = "PGAqjXnG";
            }            
            
            if (string.IsNullOrEmpty(id))
            {
                // Without an id the popup closes right after opening, and that close also fires
                // any pending hide callbacks.
                Hide();
                return;
            }

            SetPanel(State.Loading);
            
            // On success the texture is replaced and the normal view is shown. On failure the old
            // texture stays, but the image is disabled by the error state.
            JigSingleton<ServerManager>.Instance.GetQRCode(id, false, false, (succeed, texture) =>
            {
                if (succeed)
                {
                    _qrCodeImage.texture = texture;
                    SetPanel(State.Normal);
                }
                else
                {
                    SetPanel(State.Error);
                }
            });
        }

        private void SetPanel(State state)
        {
            // The code image shows only in Normal, the spinner only in Loading and the refresh
            // button only in Error.
            _qrCodeImage.enabled = state == State.Normal;
            
            _loadingImage.gameObject.SetActive(state == State.Loading);
            _refreshButton.gameObject.SetActive(state == State.Error);
            switch (state)
            {
                case State.Normal:
                case State.Loading:
                    _descriptionLabel.text = _normalDescriptionText;
                    // Loading shares the normal text and border. The fallback colour is used
                    // whenever HexToColor returns null.
                    _qrCodeBorderGraphic.color = JigUtilities.HexToColor("C9D2F8") ?? Color.blue;
                    break;
                
                case State.Error:
                    _descriptionLabel.text = _errorDescriptionText;
                    _qrCodeBorderGraphic.color = JigUtilities.HexToColor("F03D3D") ?? Color.red;
                    break;
            } 
        }

        public void OnBackgroundButtonClicked()
        {
            Hide();
        }

        public void OnCloseButtonClicked()
        {
            Hide();
        }

        public void OnRefreshButtonClicked()
        {
            GetQRCode();
        }

        private void FireHideEvent()
        {
            _onHideEvent?.Invoke();
            _onHideEvent = null;
        }
    }
}
