/*
 * A button that logs a click, shows the small QR code panel and hides itself until that panel's
 * close button reactivates it.
 */
using QuanoRen.Analytics;
using UnityEngine;

namespace QuanoRen.UI
{
    public class QRCodeButton : MonoBehaviour
    {
        [SerializeField] private SimpleQRCodePanelController  _smallQRCodePanel;

        public void OnQRButtonClicked(){
            JigAnalytics.LogViewQRCodeInARClicked(true, "Desktop Viewer"); //Large QR code
            _smallQRCodePanel.Show();
            gameObject.SetActive(false);
        }



    }
}
