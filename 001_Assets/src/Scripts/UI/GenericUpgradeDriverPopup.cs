/*
 * Upgrade prompt for a feature gate. Show opens the popup, logs the gate name to analytics, and
 * then picks texts and visible sections for the current device category. iPad and iPhone models
 * get the mobile wording with the call-to-action group hidden. Every other category gets the
 * desktop wording with the call-to-action shown. The customer quote follows the caller's flag,
 * except on iPhone and IphoneX, where it is always hidden. The two click handlers open fixed pages
 * for talking to the team and comparing plans.
 */
using QuanoRen.Analytics;
using QuanoRen.Core.UI;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    public class GenericUpgradeDriverPopup : PopupBase
    {
        /// <summary>
        /// These strings are serialized, so values set in the inspector take the place of these
        /// defaults.
        /// </summary>
        [SerializeField] private string _desktopTitle = "It's time to upgrade your plan";
        [SerializeField] private string _mobileTitle = "Some features are unavailable on your current subscription";
        [SerializeField] private string _desktopBenefitsSectionTitle = "Upgrade today to get the full Jig potential";
        [SerializeField] private string _mobileBenefitsSectionTitle = "There are many ways to unlock the full potential of QuanoRen";

        [SerializeField] private GameObject _customerQuote = null;
        [SerializeField] private GameObject _ctaGroup = null;
        [SerializeField] private TextMeshProUGUI _titleLabel = null;
        [SerializeField] private TextMeshProUGUI _benefitsSectionTitleLabel = null;

        /// <summary>
        /// featureGateName defaults to empty, so calls without it, including the parameterless
        /// override, log an empty gate name.
        /// </summary>
        public void Show(bool showCustomerQuote = true, string featureGateName = "")
        {
            base.Show();
            JigAnalytics.LogFeatureGateShown(featureGateName);

            // Content is set after base.Show(), based on the device category read at this moment.
            SetForCurrentDevice(JigSingleton<GameManager>.Instance.CurrentDevice, showCustomerQuote);
        }

        private void SetForCurrentDevice(DeviceCategory deviceCategory, bool showCustomerQuote = true)
        {
            switch (deviceCategory)
            {
                case DeviceCategory.Ipad:
                    _ctaGroup.SetActive(false);
                    _customerQuote.SetActive(showCustomerQuote);
                    _titleLabel.text = _mobileTitle;
                    _benefitsSectionTitleLabel.text = _mobileBenefitsSectionTitle;
                    break;
                case DeviceCategory.Iphone:
                // IphoneX falls through to the same handling as Iphone.
                case DeviceCategory.IphoneX:
                    _ctaGroup.SetActive(false);
                    _customerQuote.SetActive(false);
                    _titleLabel.text = _mobileTitle;
                    _benefitsSectionTitleLabel.text = _mobileBenefitsSectionTitle;
                    break;
                // Any other category, Desktop included, uses the desktop texts and shows the
                // call-to-action group.
                default:
                    _ctaGroup.SetActive(true);
                    _customerQuote.SetActive(showCustomerQuote);
                    _titleLabel.text = _desktopTitle;
                    _benefitsSectionTitleLabel.text = _desktopBenefitsSectionTitle;
                    break;
            }
        }

        /// <summary>
        /// The parameterless override lets the quote show where the device allows it.
        /// </summary>
        public override void Show()
        {
            Show(true);
        }

        public void OnTalkToUsButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://link.vendor.example/e/book-a-demo");
        }

        public void OnComparePlansLinkClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.vendor.example/pricing");
        }
    }
}
