/*
 * Popup whose notification banner appears only on iPhone and desktop devices; the banner button
 * opens a fixed web page and the exit button hides the popup.
 */
using QuanoRen.Core.UI;
using UnityEngine;

namespace QuanoRen.UI
{
    public class UpgradeDriverPopupController : PopupBase
    {
        [SerializeField] private GameObject _notificationBanner;

        private void Start()
        { 
            SetForDevice(GameManager.Instance.CurrentDevice); 
        }

        private void SetForDevice(DeviceCategory device)
        {
            // IphoneX, iPad and any other category hide the banner.
            _notificationBanner.SetActive(device == DeviceCategory.Iphone || device == DeviceCategory.Desktop);
        }
        
        public void OnBannerButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.company.example/use-cases/education?internal-user=1&utm_campaign=education_of%5B%E2%80%A6%5Dource=internal-quanoren-app&utm_medium=app&utm_term=learn_more");
        }
        
        public void OnExitButtonClicked()
        {
            Hide();
        }
    }
}
