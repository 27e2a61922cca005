/*
 * Runs the home navigation bar: its tab buttons show and hide the home sub-panels, and its other
 * buttons are turned on or off from account and device state. Tab handlers come in pairs.
 * Selecting a tab shows its panel through UIController.HomePanelController, deselecting hides it,
 * and a Clicked handler refreshes a panel that is already visible. Account state comes from the
 * AccountManager and Security singletons. SetUIForTenant recomputes tenant, team, create and
 * upgrade visibility, while the login and logout listeners added in OnEnable keep the sign-in,
 * team and tenant controls in step with the session.
 */
using DG.Tweening;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.Core.Helpers;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class HomeBarPanelController : UIPanel
    {
        [SerializeField] private SwitchButtonController _switchButtonController;
        [SerializeField] private GameObject _tenantPanel;
        [SerializeField] private TextMeshProUGUI _tenantNameLabel;
        [SerializeField] private Button _tenantButton;

        [Header("Buttons")]
        [SerializeField] private SwitchButton _createButton;
        [SerializeField] private Button _forumButton;
        [SerializeField] private SwitchButton _exploreButton;
        [SerializeField] private Button _dashboardButton;
        [SerializeField] private Button _signInButton;
        [SerializeField] private Button _appOptionsButton;
        [SerializeField] private SwitchButton _teamButton;
        [SerializeField] private Button _createJigButton;
        [SerializeField] private Button _upgradeButton;
        [SerializeField] private TextMeshProUGUI _upgradeButtonLabel;

        public SwitchButtonController SwitchButtonController { get { return _switchButtonController; } }

        /// <summary>
        /// Sum of the bar's width and its horizontal offset; a width of 80 at x 44 gives 124, which
        /// HomeSideBarController uses as the x for sliding in beside the bar.
        /// </summary>
        public float WidthWithOffset { get { return Rect.rect.width + Rect.anchoredPosition.x; } }

        protected override void Start()
        {
            base.Start();

            // Start runs after the first OnEnable, so hiding the sign-in button here overrides the
            // visibility OnEnable gave it.
            if (JigSingleton<ServerManager>.Instance.IsDemo)
            {
                SetUIForDemo();
            }
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            if (deviceCategory == DeviceCategory.Desktop)
            {
                // On desktop every listener registered on the forum button up to this point is
                // dropped, so clicking it does nothing from those handlers.
                _forumButton.onClick.RemoveAllListeners();
                _upgradeButtonLabel.text = "Upgrade";
            }
            else if (_upgradeButtonLabel != null && deviceCategory != DeviceCategory.Iphone && deviceCategory != DeviceCategory.IphoneX)
            {
                _upgradeButtonLabel.text = "Free plan";
            }

            // Force the switch on permanent load:
            // Next time on, it's not expected to show the onboarding panel,
            // so it means the application is already started.
            if (PlayerPrefs.HasKey("hasSeenWelcomePanel") &&
                !JigSingleton<UIController>.Instance.MainCanvasController.OnboardingPanelController.IsVisible &&
                !Security.HasAuthToken)
            {
                // Auto-selection needs all three conditions: the welcome panel was seen before,
                // onboarding is not showing, and there is no auth token. Desktop then opens
                // Create; every other device opens Explore.
                if (deviceCategory == DeviceCategory.Desktop)
                {
                    SelectTab(HomePanelType.Create);
                }
                else
                {
                    SelectTab(HomePanelType.Explore);
                }
            }
        }

        public void SetUIForTenant()
        {
            if (_tenantPanel != null)
            {
                SetTenantNameLabelText(JigSingleton<AccountManager>.Instance.CurrentTenant != null ? JigSingleton<AccountManager>.Instance.CurrentTenant.Name : string.Empty);
                // This IsPro-based visibility never lasts while _tenantPanel is assigned, because
                // both branches of the upgrade check below set the panel again.
                _tenantPanel.SetActive(JigSingleton<AccountManager>.Instance.IsPro);
            }

            _teamButton.gameObject.SetActive(AllowTeamUI());

            if (_tenantButton != null)
            {
                _tenantButton.interactable = AllowTeamUI();
            }

            UpdateCreateJigButtonVisibility();

            // Only show upgrade button instead of the tenant panel if the user has a tenant and is in free tier
            if (JigSingleton<AccountManager>.Instance.CurrentTenant != null && JigSingleton<AccountManager>.Instance.IsFreeTier && JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Iphone)
            {
                // Only DeviceCategory.Iphone is excluded here, so an IphoneX free-tier user with a
                // tenant still gets the upgrade button.
                if (_upgradeButton)
                {
                    _upgradeButton.gameObject.SetActive(true);
                }
                if (_tenantPanel)
                {
                    _tenantPanel.SetActive(false);
                }
                return;
            }
            else
            {
                // In this branch the tenant panel is shown whether or not the user is pro,
                // replacing the IsPro-based state set above.
                if (_tenantPanel)
                {
                    _tenantPanel.SetActive(true);
                }
                if (_upgradeButton)
                {
                    _upgradeButton.gameObject.SetActive(false);
                }
            }
        }

        private void SetUIForDemo()
        {
            _forumButton.gameObject.SetActive(false);
            _appOptionsButton.gameObject.SetActive(false);

            if (_signInButton != null)
            {
                _signInButton.gameObject.SetActive(false);
            }
            if (_dashboardButton != null)
            {
                _dashboardButton.gameObject.SetActive(false);
            }
        }

        public void RecalculatePanelSize()
        {
            // Moves the bar right by the left safe-area inset and keeps y; an inset of 44 sets x
            // to 44, which also raises WidthWithOffset by 44 for the side bar's positioning.
            Rect.anchoredPosition = new Vector2(UIController.SafeInsetLeft, Rect.anchoredPosition.y);
        }

        private bool AllowTeamUI()
        {
            // All five checks must pass; for example, a logged-in pro user with a tenant whose
            // billing source is "apple" gets false, so the team button is hidden and the tenant
            // button is not interactable.
            return Security.IsLoggedIn() &&
                JigSingleton<AccountManager>.Instance.IsPro &&
                JigSingleton<AccountManager>.Instance.CurrentTenant != null &&
                !JigSingleton<AccountManager>.Instance.IsGuest &&
                JigSingleton<AccountManager>.Instance.BillingSource != "apple";
        }

        private void UpdateCreateJigButtonVisibility()
        {
            if (_createJigButton != null)
            {
                _createJigButton.gameObject.SetActive(JigSingleton<AccountManager>.Instance.CreateJigsAllowed);
            }
        }

        public void SetTenantNameLabelText(string text)
        {
            if (_tenantNameLabel)
            {
                _tenantNameLabel.SetText(text);
            }
        }

        public void SelectTab(HomePanelType tab)
        {
            // HomePanelType values other than Create, Explore and Team are ignored.
            switch (tab)
            {
                case HomePanelType.Create:
                    _createButton.Select();
                    break;
                case HomePanelType.Explore:
                    _exploreButton.Select();
                    break;
                case HomePanelType.Team:
                    _teamButton.Select();
                    break;
            }
        }

        public void OnCreateButtonSelected()
        {
            UIController.HomePanelController.CreatePanelController.Show();
            // Refreshes only when logged in and the list is not yet Populated, so reselecting the
            // tab reuses an already loaded list.
            if (Security.IsLoggedIn() && UIController.HomePanelController.CreatePanelController.CurrentState != JigListPanelController.State.Populated)
            {
                UIController.HomePanelController.CreatePanelController.Refresh();
            }
        }

        public void OnCreateButtonClicked()
        {
            // A click on the tab while its panel is already visible forces a refresh even when the
            // list is populated.
            if (Security.IsLoggedIn() && UIController.HomePanelController.CreatePanelController.IsVisible)
            {
                UIController.HomePanelController.CreatePanelController.Refresh();
            }
        }

        public void OnDashboardButtonClicked()
        {
            OpenUrlWrapper.OpenUrl(WebUrls.DASHBOARD_URL);
        }

        public void OnCreateButtonDeselected()
        {
            UIController.HomePanelController.CreatePanelController.Hide();
        }

        public void OnContactButtonSelected()
        {
            UIController.HomePanelController.ContactPanelController.Show();
        }

        public void OnContactButtonDeselected()
        {
            UIController.HomePanelController.ContactPanelController.Hide();
        }

        public void OnExploreButtonClicked()
        {
            if (UIController.HomePanelController.ExplorePanelController.IsVisible)
            {
                // Re-clicking Explore while it is showing repopulates the list with true; when
                // hidden, the click does nothing here.
                UIController.HomePanelController.ExplorePanelController.PopulateList(true);
            }
        }

        public void OnExploreButtonSelected()
        {
            UIController.HomePanelController.ExplorePanelController.Show();

            JigAnalytics.LogExploreButtonClicked();
        }

        public void OnExploreButtonDeselected()
        {
            UIController.HomePanelController.ExplorePanelController.Hide();
        }

        public void OnTeamButtonSelected()
        {
            // Guests get a native alert instead, and no panel is shown, no tab-change event is
            // fired and no analytics are logged.
            if (JigSingleton<AccountManager>.Instance.IsGuest)
            {
                AlertManager.ShowNativeAlert("Team info", "Sorry, this page is only accessible to members of the team.");
            }
            else
            {
                UIController.HomePanelController.TeamPanelController.Show();
                EventManager.TriggerEvent(Events.HomePanelTabChanged);
                JigAnalytics.LogTeamPanelButtonClicked("HomeBar");
            }
        }

        public void OnTeamButtonDeselected()
        {
            UIController.HomePanelController.TeamPanelController.Hide();
        }

        public void OnAppOptionsButtonSelected()
        {
            // The app options tab drives the same ContactPanelController as the contact tab, and
            // it also raises HomePanelTabChanged.
            UIController.HomePanelController.ContactPanelController.Show();
            EventManager.TriggerEvent(Events.HomePanelTabChanged);
        }

        public void OnAppOptionsButtonDeselected()
        {
            UIController.HomePanelController.ContactPanelController.Hide();
        }

        public void OnTenantButtonClicked()
        {
            // Routes to the team tab; SetUIForTenant leaves this button interactable only when
            // AllowTeamUI holds.
            _teamButton.Select();
        }

        public void OnSignInButtonClicked()
        {
            UIController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
        }

        public void OnUpgradeButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);

            JigAnalytics.LogUpgradeButtonClicked("HomeBar");
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            if (_signInButton != null)
            {
                // Visibility is recomputed on every enable because the login and logout listeners
                // are removed in OnDisable, so session changes made while disabled are picked up
                // here.
                _signInButton.gameObject.SetActive(!Security.IsLoggedIn());
            }

            _teamButton.gameObject.SetActive(AllowTeamUI());

            UpdateCreateJigButtonVisibility();

            EventManager.StartListening(Events.UserLoggedIn, OnUserLoggedIn);
            EventManager.StartListening(Events.UserLoggedOut, OnUserLoggedOut);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            EventManager.StopListening(Events.UserLoggedIn, OnUserLoggedIn);
            EventManager.StopListening(Events.UserLoggedOut, OnUserLoggedOut);
        }

        /// <summary>
        /// Only the sign-in button reacts to login; team, tenant and create-jig visibility are not
        /// recomputed in this handler.
        /// </summary>
        private void OnUserLoggedIn(object arg0, object arg1)
        {
            if (_signInButton != null)
            {
                _signInButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Logout resets every account-dependent control: sign-in is shown, while team, tenant
        /// panel, tenant name and upgrade are hidden or cleared.
        /// </summary>
        private void OnUserLoggedOut(object arg0, object arg1)
        {
            if (_signInButton != null)
            {
                _signInButton.gameObject.SetActive(true);
            }
            _teamButton.gameObject.SetActive(false);
            UpdateCreateJigButtonVisibility();

            if (_tenantPanel != null)
            {
                _tenantPanel.SetActive(false);
                SetTenantNameLabelText(string.Empty);
            }

            if (_upgradeButton)
            {
                _upgradeButton.gameObject.SetActive(false);
            }
        }

        public void OnCreateJigButtonClicked()
        {
            string origin;
            // Checked in order Explore, Create, Team, so if more than one panel is active the
            // earlier one names the origin.
            if (UIController.HomePanelController.ExplorePanelController.isActiveAndEnabled)
            {
                origin = "ExploreTab";
            }
            else if (UIController.HomePanelController.CreatePanelController.isActiveAndEnabled)
            {
                origin = "CreateTab";

            }
            else if (UIController.HomePanelController.TeamPanelController.isActiveAndEnabled)
            {
                origin = "TeamTab";
            }
            else
            {
                origin = "Unknown";
            }


            // The second argument is always "Unknown" from this button.
            JigSingleton<GameManager>.Instance.CreateJig(origin, "Unknown");
        }
    }
}
