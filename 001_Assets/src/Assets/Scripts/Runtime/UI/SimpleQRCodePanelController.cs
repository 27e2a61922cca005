/*
 * Drives a small QR code panel that fetches its code each time it is enabled and keeps the image
 * hidden until the fetch succeeds. It can hand off to the centre QR popup, showing itself again
 * when that popup hides. It can also close and bring back the QRCodeButton.
 */
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SimpleQRCodePanelController : AnimatingPanelController
    {
        [SerializeField] private RawImage _QRCodeImage;
        [SerializeField] private bool _useLargeCode = true;

        [Space]
        [SerializeField] private QRCodeButton _QRCodeButton;

        private void OnEnable()
        {
            // The image stays hidden so an outdated code is not shown while the new one loads.
            _QRCodeImage.enabled = false;
            GetQRCode();
        }

        public void GetQRCode()
        {
            var id = DataManager.JigMetaData.Id;
            JigSingleton<ServerManager>.Instance.GetQRCode(id, _useLargeCode,false , OnGetQRCodeResponse);
        }

        void OnGetQRCodeResponse(bool result, Texture2D qrCode)
        {
            // On failure the image stays disabled.
            if (result)
            {
                _QRCodeImage.texture = qrCode;
                _QRCodeImage.enabled = true;
            }
        }

        public void OnOpenCentreQRCodePanelClicked(){
            JigAnalytics.LogViewQRCodeInARClicked(false, "Desktop Viewer"); //Normal QR code
            SetPanelVisible(false);
            // Passes a hide callback so that closing the popup makes this panel visible again.
            JigSingleton<UIController>.Instance.MainCanvasController.QRCodePopup.Show(OnQRPanelPopupCloseEvent);
        }

        public void OnCloseSmallQRButtonClicked(){
            JigAnalytics.LogCloseQRCodeInARClicked(true, "Desktop Viewer"); //Large QR code
            // Reactivates the button that QRCodeButton hid when it opened this panel.
            _QRCodeButton.gameObject.SetActive(true);
            SetPanelVisible(false);
        }

        void OnQRPanelPopupCloseEvent(){
            JigAnalytics.LogCloseQRCodeInARClicked(false, "Desktop Viewer"); //Normal QR code
            SetPanelVisible(true); //reshow the small QR panel.
        }
    }
}
