/*
 * Fills a three-column plan comparison (free, starter, organisation) from the account's pricing
 * configuration and shows the buttons that fit the device and the tenant's subscription tier. On
 * every enable, and again on each TenantDataRead event, Init sets the buttons and current-plan
 * tag, then requests the dynamic config and, in its callback, picks the pricing sets and writes
 * the labels via SetPricingData. Start runs once after the first enable and hides buttons that
 * never apply to the device. Click handlers open fixed web pages and log analytics events.
 */
using QuanoRen.Core.Authorization.Tenant;
using QuanoRen.Core.Config;
using QuanoRen.Core.Config.Pricing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class UpgradeDriverPanelController : MonoBehaviour
    {
        [Header("Free plan labels")]
        [SerializeField] private TextMeshProUGUI _freePlanNameLabel;
        [SerializeField] private TextMeshProUGUI _freeMaxJigsLabel;
        [SerializeField] private TextMeshProUGUI _freeMaxStepsLabel;
        [SerializeField] private TextMeshProUGUI _freeSeatsLabel;
        [SerializeField] private TextMeshProUGUI _freeStorageLabel;
        
        [Header("Starter plan labels")]
        [SerializeField] private TextMeshProUGUI _starterPlanNameLabel;
        [SerializeField] private TextMeshProUGUI _starterMaxJigsLabel;
        [SerializeField] private TextMeshProUGUI _starterMaxStepsLabel;
        [SerializeField] private TextMeshProUGUI _starterSeatsLabel;
        [SerializeField] private TextMeshProUGUI _starterStorageLabel;
        
        [Header("Organisation plan labels")]
        [SerializeField] private TextMeshProUGUI _orgPlanNameLabel;
        [SerializeField] private TextMeshProUGUI _orgMaxJigsLabel;
        [SerializeField] private TextMeshProUGUI _orgMaxStepsLabel;
        [SerializeField] private TextMeshProUGUI _orgSeatsLabel;
        
        [Header("Components")]
        [SerializeField] private Button _seeAllFeaturesButton;
        [SerializeField] private Button _upgradeNowButton;
        [SerializeField] private Button _talkToUsButtonPrimary;
        [SerializeField] private Button _talkToUsButtonSecondary;
        [SerializeField] private Button _learnMoreButton;
        [SerializeField] private GameObject _currentPlanTag;
        [SerializeField] private RectTransform _freeLayoutRectTransform;
        [SerializeField] private RectTransform _starterLayoutRectTransform;

        /// <summary>
        /// Newest pricing set, used for the starter and organisation columns and as the fallback
        /// for the free column.
        /// </summary>
        private PricingConfig.Set _latestSet;
        /// <summary>
        /// Set named by the tenant's subscription; only its free tier is read, and it takes
        /// precedence over the latest set's free tier.
        /// </summary>
        private PricingConfig.Set _currentSet;
        
        private PricingConfig.Tier _freeTier;
        private PricingConfig.Tier _starterTier;
        private PricingConfig.Tier _orgTier;
        
        private void Start()
        { 
            SetForDevice(GameManager.Instance.CurrentDevice); 
        }
        
        /// <summary>
        /// Each case hides only buttons Init never switches for that device: on desktop Init
        /// handles upgrade, contact and see-all while this hides learn-more, and on iPad the
        /// reverse. Phones and unknown devices lose all five, since Init leaves them untouched
        /// there.
        /// </summary>
        private void SetForDevice(DeviceCategory device)
        {
            switch (device)
            {
                case DeviceCategory.Desktop:
                {
                    _learnMoreButton.gameObject.SetActive(false);
                    break;
                }
                case DeviceCategory.Ipad:
                {
                    _upgradeNowButton.gameObject.SetActive(false);
                    _talkToUsButtonPrimary.gameObject.SetActive(false);
                    _talkToUsButtonSecondary.gameObject.SetActive(false);
                    _seeAllFeaturesButton.gameObject.SetActive(false);
                    break;
                }
                case DeviceCategory.Iphone:
                case DeviceCategory.IphoneX:
                default:
                {
                    _upgradeNowButton.gameObject.SetActive(false);
                    _talkToUsButtonPrimary.gameObject.SetActive(false);
                    _talkToUsButtonSecondary.gameObject.SetActive(false);
                    _seeAllFeaturesButton.gameObject.SetActive(false);
                    _learnMoreButton.gameObject.SetActive(false);
                    break;
                }
            }
        }

        private void Init()
        {
            var currentDevice = GameManager.Instance.CurrentDevice;
            var tenantTier = AccountManager.Instance.TenantTier;
            // Only desktop and iPad change buttons here; other devices keep their buttons as
            // SetForDevice left them.
            switch (currentDevice)
            {
                case DeviceCategory.Desktop:
                {
                    // Example: STARTER gives upgrade off, primary contact on, secondary contact
                    // off and see-all on; FREE gives upgrade, secondary contact and see-all; ORG
                    // gives none of these.
                    _upgradeNowButton.gameObject.SetActive(tenantTier == SubscriptionTier.FREE);
                    _talkToUsButtonPrimary.gameObject.SetActive(tenantTier == SubscriptionTier.STARTER);
                    _talkToUsButtonSecondary.gameObject.SetActive(tenantTier == SubscriptionTier.FREE);
                    _seeAllFeaturesButton.gameObject.SetActive(tenantTier != SubscriptionTier.ORG);
                    if (_seeAllFeaturesButton.gameObject.activeSelf)
                    {
                        // FREE tenants get see-all in the free column's layout and any other
                        // non-ORG tier in the starter layout; assigning parent this way keeps the
                        // button's world position, unlike the SetParent call below.
                        _seeAllFeaturesButton.transform.parent =  tenantTier == SubscriptionTier.FREE ? _freeLayoutRectTransform : _starterLayoutRectTransform;
                    }
                    break;
                }
                case DeviceCategory.Ipad:
                {
                    _learnMoreButton.gameObject.SetActive(tenantTier != SubscriptionTier.ORG);
                    break;
                }
            }
            
            // ORG tenants have no column marked as current; otherwise the tag moves under the free
            // or starter plan name and keeps its local layout because worldPositionStays is false.
            _currentPlanTag.SetActive(tenantTier != SubscriptionTier.ORG);
            if (_currentPlanTag.activeSelf)
            {
                _currentPlanTag.transform.SetParent(tenantTier == SubscriptionTier.FREE ? _freePlanNameLabel.transform : _starterPlanNameLabel.transform, false);
            }
            
            //request the dynaconfig so that we get any updates we've published from the backend for this account
            JigSingleton<ServerManager>.Instance.GetDynaConfig((dynaConfig, _) =>
            {
                // The callback ignores both arguments and rereads pricing from AccountManager;
                // with no pricing config both sets become null and SetPricingData shows freshly
                // constructed tiers.
                _latestSet = AccountManager.Instance.PricingConfig?.GetLatestSet();
                _currentSet = AccountManager.Instance.PricingConfig?.GetSet(AccountManager.Instance.CurrentTenant?.Subscription.PricingSet);
                SetPricingData();
            });
        }
        
        private void SetPricingData()
        {
            // Without a latest set all three columns get new tiers, so the labels are still
            // written, showing whatever default values Tier carries.
            if (_latestSet == null)
            {
                _freeTier = new PricingConfig.Tier();
                _starterTier = new PricingConfig.Tier();
                _orgTier = new PricingConfig.Tier();
            } else {
                // The tenant's own set overrides only the free column. If a Get call returns null,
                // that column's labels keep their previous text.
                _freeTier = _currentSet?.GetFreeTier() ?? _latestSet.GetFreeTier();
                _starterTier = _latestSet.GetStarterTier();
                _orgTier = _latestSet.GetOrgTier();
            }

            if (_freeTier != null)
            {
                _freePlanNameLabel.text = _freeTier.displayName;
                // Adds an s unless the count is exactly 1: maxJigs 1 reads "1 Jig per user",
                // maxJigs 5 reads "5 Jigs per user". The b tags are TextMeshPro rich text.
                _freeMaxJigsLabel.text = $"{_freeTier.maxJigs} " + ("Jig" + (_freeTier.maxJigs == 1 ? "" : "s")) + " per user";
                _freeMaxStepsLabel.text = $"<b>{_freeTier.viewJigStepMax} " + ("step" + (_freeTier.viewJigStepMax == 1 ? "" : "s")) + "</b> per Jig presentation";
                // The free column shows the team storage limit, while the starter column shows the
                // per-file upload limit from a different field.
                _freeStorageLabel.text = $"<b>{Utility.ConvertMegaBytesToString(_freeTier.teamStorageLimitMB, true)}</b> total file uploads";
                _freeSeatsLabel.text = $"<b>{_freeTier.seatsIncluded} user seat" + (_freeTier.seatsIncluded == 1 ? "" : "s") + "</b> included to try";
            }
            
            if (_starterTier != null)
            {
                _starterPlanNameLabel.text = _starterTier.displayName;
                _starterMaxJigsLabel.text = $"{_starterTier.maxJigs} " + ("Jig" + (_starterTier.maxJigs == 1 ? "" : "s")) + " per team";
                _starterMaxStepsLabel.text = $"<b>{_starterTier.viewJigStepMax} " + ("step" + (_starterTier.viewJigStepMax == 1 ? "" : "s")) + "</b> per Jig presentation";
                _starterStorageLabel.text = $"<b>{Utility.ConvertMegaBytesToString(_starterTier.modelUploadMaxSizeMB, true)}</b> per file upload";
                // Starter and organisation seat text is always plural, even when seatsIncluded is
                // 1.
                _starterSeatsLabel.text = $"<b>{_starterTier.seatsIncluded} user seats</b> included";
            }

            if (_orgTier != null)
            {
                _orgPlanNameLabel.text = _orgTier.displayName;
                _orgMaxJigsLabel.text = $"{_orgTier.maxJigs} " + ("Jig" + (_orgTier.maxJigs == 1 ? "" : "s")) + " per team";
                _orgMaxStepsLabel.text = $"<b>{_orgTier.viewJigStepMax} " + ("step" + (_orgTier.viewJigStepMax == 1 ? "" : "s")) + "</b> per Jig presentation";
                _orgSeatsLabel.text = $"<b>{_orgTier.seatsIncluded} user seats</b> included";
            }
        }
        
        public void OnLearnMoreButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://link.company.example/e/learn-more");
        }
        
        public void OnFeaturesButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.company.example/pricing?internal-user=1&utm_source=internal-quanoren-app&utm_campaign=upgrade&utm_medium=app");
            Analytics.JigAnalytics.LogCheckoutSeePricingButtonClicked();
        }
        
        public void OnTalkToUsButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.company.example/book-a-demo?internal-user=1&utm_source=internal-quanoren-app&utm_campaign=upgrade&utm_medium=app#start");
            Analytics.JigAnalytics.LogTalkToUsButtonClicked();
        }
        
        /// <summary>
        /// Opens the same page as OnTalkToUsButtonClicked; only the analytics event differs.
        /// </summary>
        public void OnUpgradeButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.company.example/book-a-demo?internal-user=1&utm_source=internal-quanoren-app&utm_campaign=upgrade&utm_medium=app#start");
            Analytics.JigAnalytics.LogCheckoutSelectPlanButtonClicked();
        }
        
        /// <summary>
        /// Init runs before the listener is added, so each enable refreshes the panel once and
        /// later TenantDataRead events refresh it again while enabled.
        /// </summary>
        private void OnEnable()
        {
            Init();
            EventManager.StartListening(Events.TenantDataRead, OnTenantDataRead);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.TenantDataRead, OnTenantDataRead);
        }

        private void OnTenantDataRead(object arg0, object arg1)
        {
            Init();
        }
    }
}
