/*
 * Drives the app options panel. It reads stored preferences and account state into switches,
 * labels and buttons, and writes the user's changes back to PlayerPrefs and the managers. Show
 * calls Init to sync switch states, then SetForTenant to set visibility from staff status,
 * subscription and tenant count, and only then shows the base panel. OnEnable subscribes to login,
 * logout, tenant-data and units events that keep the panel current while it is enabled, and
 * OnDisable removes those same four listeners. Tenant switching fills a shared settings popover
 * from a server list and then loads each tenant's logo separately.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using SVGImporter;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Helpers;
using QuanoRen.UIToolkit;
// ReSharper disable Unity.NoNullCoalescing
// ReSharper disable Unity.PerformanceCriticalCodeInvocation
namespace QuanoRen.UI
// ReSharper restore Unity.PerformanceCriticalCodeInvocation
{
    /// <summary>
    /// Overrides Start, SetForDevice, Show, OnEnable and OnDisable. Each calls its base version
    /// first, except Show, which calls base last, after its own set-up.
    /// </summary>
    public class AppOptionsPanelController : UIPanel
    {
        [Header("App Options")]
        [SerializeField] private ScrollRect _panelScrollRect = null;
        [SerializeField] private Switch _arOcclusionSwitch = null;
        [SerializeField] private Switch _graphicsSettingsSwitch = null;
        [SerializeField] private Switch _ARUISwitch = null;
        [SerializeField] private Button _proxyConfigButton = null;
        [SerializeField] private Button _checkUpdatesButton = null;
        [SerializeField] private TextMeshProUGUI _checkUpdatesButtonText = null;
        [SerializeField] private Button _loginButton = null;
        [SerializeField] private Button _logoutButton = null;
        [SerializeField] private TextMeshProUGUI _emailLabel = null;
        [SerializeField] private TextMeshProUGUI _versionLabel = null;
        
        //------------Tenant--------------
        [SerializeField] private Button _tenantButton = null;
        /// <summary>
        /// Its anchored position and height place the tenant popover vertically in
        /// OnTenantButtonClicked.
        /// </summary>
        [SerializeField] private RectTransform _tenantButtonRectTransform = null;
        [SerializeField] private SVGImage _tenantButtonArrowImage = null;
        [SerializeField] private TextMeshProUGUI _tenantButtonLabel = null;
		[SerializeField] private Button _deleteAccountButton = null;
        
        //------------Units------------
        [Header("Units")]
        [SerializeField] private RectTransform _unitsButtonRectTransform = null;
        [SerializeField] private TextMeshProUGUI _currentUnitsLabel = null;
        [SerializeField] private Sprite _tickSprite = null;

        //------------Staff Options-------------
        [Header("Staff Options")]
        [SerializeField] private Switch _AOSwitch = null;
        [SerializeField] private Switch _ignoreMd5Switch = null;
        [SerializeField] private Switch _FPSSwitch = null;
        [SerializeField] private Switch _deviceInspectorSwitch = null;
        [SerializeField] private Button _removePlayerPrefsButton = null;
        /// <summary>
        /// Opened and closed by the remove-prefs button, and closed by HideAssociatedPanels.
        /// </summary>
        [SerializeField] private RectTransform _removePlayerPrefsPanel = null;
        
        public Switch DeviceInspectorSwitch => _deviceInspectorSwitch;

        //--------Environments--------
        [Header("Environment Dropdown Options")]
        [SerializeField] private GameObject _environmentDropdown = null;
        public EnvironmentSelectorController EnvironmentDropDownController;
        
        //------------Notifications-------------
        [Header("Notifications Testing")]
        [SerializeField] private Switch _notificationTestPanelSwitch = null;
        [SerializeField] private NotificationTestPanelController _notificationTestPanelPrefab = null;
        
        [Header("Custom Branding")]
        [SerializeField] private SimpleButton _customBrandingButton = null;
        [SerializeField] private GameObject _customBrandingProPlanTag = null;
        [SerializeField] private GameObject _customBrandingLinkIcon = null;
        
        [SerializeField] private SimpleButton _showJigAnchorButton = null;
        
        /// <summary>
        /// Created from the prefab on the first toggle and reused on every later toggle, so at most
        /// one test panel exists per controller.
        /// </summary>
        private NotificationTestPanelController _spawnedNotificationTestPanel;

        private const string CHECK_UPDATES_NORMAL_TEXT = "Check for Updates";
        private const string CHECK_UPDATES_CHECKING_TEXT = "Checking for updates...";
        private const string CHECK_UPDATES_BUSY_TEXT = "Update in Progress...";
        private const string CHECK_UPDATES_READY_TEXT = "Update Ready.\nRestart to install";
        
        /// <summary>
        /// SetForDevice applies this size to every TextMeshPro child for Desktop and for the enum's
        /// zero category. _textSize_IPHONE is used for every other category.
        /// </summary>
        [SerializeField] private float _textSize_IPAD = 30.0f;
        [SerializeField] private float _textSize_IPHONE = 42.0f;

        /// <summary>
        /// Reads the LayoutElement's preferred width each time it is accessed; nothing is cached.
        /// </summary>
        public float TargetWidth => GetComponent<LayoutElement>().preferredWidth;

        protected override void Start()
        {
            base.Start();
            _versionLabel.SetText(GameManager.Instance.AppVersionNumberDisplayString.Version);
            
            // This extra work is needed for iPads that have lidar sensors and support occlusion switching
            ARManager.SetSegmentationActive(true);
            // Segmentation stays active only around the support query and is switched off again at
            // the end of this block. The occlusion switch is shown only when the query succeeds.
            _arOcclusionSwitch.gameObject.SetActive(ARManager.SupportsSegmentation());
            
            // When segmentation is unsupported, occlusion is forced off, because the switch that
            // could turn it off is hidden.
            if (!ARManager.SupportsSegmentation())
            {
                ARManager.Instance.OcclusionEnabled = false;
            }
            
            ARManager.SetSegmentationActive(false);

            // OnEnable already set the login and logout buttons from Security.IsLoggedIn(). In
            // offline demo mode this overrides that to the logged-out layout: login shown, logout
            // hidden, email cleared.
            if (ServerManager.Instance.IsOfflineDemo)
            {
                ToggleLoginLogoutButtons(false);
            }

            // The proxy button appears only on Desktop and iPad. The jig anchor button appears on
            // every category except Desktop.
            _proxyConfigButton.gameObject.SetActive(GameManager.Instance.CurrentDevice == DeviceCategory.Desktop || GameManager.Instance.CurrentDevice == DeviceCategory.Ipad);
            
            _showJigAnchorButton.gameObject.SetActive(GameManager.Instance.CurrentDevice != DeviceCategory.Desktop);
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            var textMeshProUGUIs = GetComponentsInChildren<TextMeshProUGUI>(true);

            // Example: for an iPad category every label gets 30. For any category other than
            // Desktop or zero, every label gets 42. Inactive children are included, because
            // GetComponentsInChildren is passed true.
            if (deviceCategory == 0 || deviceCategory == DeviceCategory.Desktop)
            {
                for (int i = 0; i < textMeshProUGUIs.Length; i++)
                {
                    textMeshProUGUIs[i].fontSize = _textSize_IPAD;
                }
            }
            else
            {
                for (int i = 0; i < textMeshProUGUIs.Length; i++)
                {
                    textMeshProUGUIs[i].fontSize = _textSize_IPHONE;
                }
            }
        }
        
        /// <summary>
        /// Sets the panel controls based on current tenant.
        /// </summary>
        private void SetForTenant()
        {
            // STAFF ONLY FEATURES:
            _FPSSwitch.gameObject.SetActive(AccountManager.Instance.IsQuanoRenStaff);
            _AOSwitch.gameObject.SetActive(AccountManager.Instance.IsQuanoRenStaff);
            _ignoreMd5Switch.gameObject.SetActive(AccountManager.Instance.IsQuanoRenStaff);
            _deviceInspectorSwitch.gameObject.SetActive(AccountManager.Instance.IsQuanoRenStaff);
            _notificationTestPanelSwitch.gameObject.SetActive(AccountManager.Instance.IsQuanoRenStaff);
            
            // Custom Branding
            if (AccountManager.Instance.CurrentTenant?.Subscription.AllowCustomBranding == true)
            {
                _customBrandingButton.SetState(SelectableStateTransition.SelectionState.Normal, true);
                _customBrandingLinkIcon.SetActive(true);
                _customBrandingProPlanTag.SetActive(false);
            }
            else
            {
                _customBrandingButton.SetState(SelectableStateTransition.SelectionState.Disabled, true);
                _customBrandingLinkIcon.SetActive(false);
                _customBrandingProPlanTag.SetActive(true);
            }
            
            //Environment
            _environmentDropdown.SetActive(AccountManager.Instance.IsQuanoRenStaff || (ServerIOCore.CurrentEnvironment != Environments.Production && ServerIOCore.CurrentEnvironment != Environments.ProdEU));

            _removePlayerPrefsButton.gameObject.SetActive(AccountManager.Instance.IsQuanoRenStaff);

            // Example: one token gives a visible button that can't be clicked and has no arrow.
            // Two or more tokens give a clickable button with an arrow, but only while
            // CurrentTenant is set.
            _tenantButton.gameObject.SetActive(AccountManager.Instance.TenantTokens.Length >= 1);
            _tenantButton.interactable = AccountManager.Instance.TenantTokens.Length > 1 && AccountManager.Instance.CurrentTenant != null;
            
            _tenantButtonArrowImage.gameObject.SetActive(_tenantButton.interactable);

            // The label is emptied when there is no current tenant, so the previous tenant's name
            // is not left behind.
            _tenantButtonLabel.text = AccountManager.Instance.CurrentTenant != null ? AccountManager.Instance.CurrentTenant.Name : string.Empty;
        }
        
        private void Init()
        {
            _arOcclusionSwitch.SetIsOn(ARManager.Instance.OcclusionEnabled, false, false);
            // PlayerPrefs.GetInt returns 0 for a missing key, so each stored switch starts off on
            // first run. Any positive stored value counts as on.
            _graphicsSettingsSwitch.SetIsOn(PlayerPrefs.GetInt("hdGraphics") > 0, false, false);
            _AOSwitch.SetIsOn(PlayerPrefs.GetInt("AOOn") > 0, false, false);
            _ignoreMd5Switch.SetIsOn(PlayerPrefs.GetInt("ignoreMd5") > 0, false, false);
            _FPSSwitch.SetIsOn(PlayerPrefs.GetInt("fpsEnabled") > 0, false, false);
            _ARUISwitch.SetIsOn(PlayerPrefs.GetInt("hideARUI") > 0, false, false);
            // This mirrors the inspector panel's real state, because the switch handler toggles
            // the panel rather than setting it from the switch value.
            _deviceInspectorSwitch.SetIsOn(UIController.Instance.MainCanvasController.DeviceInspectorPanelController.IsPanelOn, false, false);

            _emailLabel.gameObject.SetActive(Security.IsLoggedIn());
            // Account deletion is offered only to logged-in users, and never on desktop.
            _deleteAccountButton.gameObject.SetActive(Security.IsLoggedIn() && !GameManager.Instance.IsDesktop);

            _emailLabel.text = AccountManager.Instance.Email;
        }

        public override void Show()
        {
            // Init and SetForTenant run before base.Show, so the panel appears with states and
            // visibility already set.
            Init();
            SetForTenant();
            base.Show();
        }

        private void UpdateUnitsButtonLabelText(string text)
        {
            _currentUnitsLabel.text = text;
        }
        
        /// <summary>
        /// Analytics are logged only when the current tenant's user list has loaded. The logout
        /// itself runs in either case, and the signup panel is told through the completion
        /// callback.
        /// </summary>
        private void LogOut(bool callRemoteLogout = false, bool withClientId = false)
        {
            var identityProviderType = AccountManager.Instance.IdentityProvider?.Type.ToString();

            if (AccountManager.Instance.UsersInCurrentTenant != null)
            {
                // Counts the users holding either of the two role strings. A user holding both is
                // counted once.
                var creatorCount = AccountManager.Instance.UsersInCurrentTenant.Items.Count(u => u.roles.Contains("role_creator1") || u.roles.Contains("role_presenter1"));
                JigAnalytics.LogUserLoggedOut(AccountManager.Instance.UserProfileAttributes, identityProviderType, creatorCount);
            }

            AccountManager.Instance.LogoutUser(callRemoteLogout, withClientId, () =>
            {
                UIController.Instance.MainCanvasController.SignupPanelController.OnUserLoggedOut();
            });
        }

        public void HideAssociatedPanels()
        {
            UIController.Instance.MainCanvasController.HomePanelController.SettingOptionPanelController.Hide(false);
            _removePlayerPrefsPanel.gameObject.SetActive(false);
        }

        public void OnPresenterModeSwitchValueChanged(bool value)
        {
        }

        public void OnOcclusionSwitchValueChanged(bool value)
        {
            ARManager.Instance.OcclusionEnabled = value;
            JigAnalytics.LogOcclusionToggleUsed(value);
        }

        public void OnGraphicsSettingsSwitchValueChanged(bool value)
        {
            // The warning appears only when turning HD on while no hdGraphics key exists. The key
            // is written right after this block, so Cancel deletes it again; that lets the warning
            // return the next time, and Cancel also turns the switch back off. Ok applies High
            // quality.
            if (value && !PlayerPrefs.HasKey("hdGraphics"))
            {
                var popup = UIManager.Instance.PopupMedia;
                
                popup.Configure("HD Graphics", "This can negatively impact performance and is only recommended for high-end devices.", checkboxLabel: "Don't show this again");
                
                popup.Show(PopupButton.Cancel("Cancel", () => { _graphicsSettingsSwitch.SetIsOn(false, false, false); PlayerPrefs.DeleteKey("hdGraphics"); }), 
                    PopupButton.Primary("Ok", () => { SettingsManager.Graphics.SetQuality(GraphicsQuality.High); }));
            }
            else
            {
                SettingsManager.Graphics.SetQuality(value ? GraphicsQuality.High : GraphicsQuality.Default);
            }

            // Written on every change, including the first one that opens the warning popup.
            PlayerPrefs.SetInt("hdGraphics", value ? 1 : 0);
        }

        public void OnAOSwitchValueChanged(bool value)
        {
            PlayerPrefs.SetInt("AOOn", value ? 1 : 0);
            // The flag is stored first, then the current quality level is applied again. This
            // order puts the new value in PlayerPrefs before SetQuality runs.
            SettingsManager.Graphics.SetQuality(SettingsManager.Graphics.CurrentQuality);
        }

        public void OnIgnoreMd5SwitchValueChanged(bool value)
        {
            SetIgnoreMd5(value);
        }
        
        /// <summary>
        /// Static, so the ignore flag can be stored and pushed to ServerManager without an instance
        /// of this panel.
        /// </summary>
        public static void SetIgnoreMd5(bool value)
        {
            PlayerPrefs.SetInt("ignoreMd5", value ? 1 : 0);
            ServerManager.Instance.IgnorePipelineMd5 = value;
        }

        public void OnHideUISwitchValueChanged(bool value)
        {
            if (value)
            {
                var popup = UIManager.Instance.PopupMedia;
                
                popup.Configure("Hide entire user interface", "This is mostly used to record Jig videos with a clean screen. When viewing Jigs, the entire user interface, including all buttons and text, will be invisible (but you can still click buttons!).\n\nIf you only want to hide the step controls to create interactive Jigs, open your Jig and turn on the \"Hide step controls\" option.", checkboxLabel: "Don't show this again");
                
                popup.Show();
            }

            // The UI is hidden or shown immediately. The popup on enabling is informational only
            // and does not gate the change.
            UIController.Instance.MainCanvasController.ARUIPanelController.SetUIHidden(value);
            JigAnalytics.LogHideUIToggleUsed(value);
        }

        public void OnFPSSwitchValueChanged(bool value)
        {
            UIController.Instance.FPSCounter.SetActive(value);
            PlayerPrefs.SetInt("fpsEnabled", value ? 1 : 0);
        }

        public void OnDeviceInspectorSwitchValueChanged(bool value)
        {
            // Ignores value and flips the panel. Init keeps the switch in step by reading
            // IsPanelOn.
            UIController.Instance.MainCanvasController.DeviceInspectorPanelController.Toggle();
        }

        public void OnProxyConfigButtonClicked()
        {
            Security.ShowProxySetup();
        }

        public void OnCheckUpdatesButtonClicked()
        {
            Msix.CheckForUpdates(true);
        }

        void OnSparkleUpdateCheckCompleted()
        {
            RestoreCheckUpdatesButton();
        }
        
        void OnSparkleUpdateFound(string version)
        {
            RestoreCheckUpdatesButton();
        }
        
        void OnSparkleUpdateReadyToInstall(string version)
        {
        }

        void RestoreCheckUpdatesButton()
        {
        }
        
        public void OnNewsButtonClicked()
        {
            UIController.Instance.MainCanvasController.NewsPanelController.Show();
        }

        public void OnResetHintsButtonClicked()
        {
            HintManager.Instance.ResetAllHints();
            UIController.Instance.MainCanvasController.NotificationPanelController
                .Push("Tooltips have been reset", true);
        }

        public void OnRemovePlayerPrefsButtonClicked()
        {
            // activeInHierarchy is false when a parent is inactive. In that case the panel is set
            // active even if its own flag was already on.
            _removePlayerPrefsPanel.gameObject.SetActive(!_removePlayerPrefsPanel.gameObject.activeInHierarchy);
        }

        public void OnTenantButtonClicked()
        {
            // Each link of the chain to the settings popover is checked. A missing one makes the
            // click do nothing.
            if (UIController.Instance == null || UIController.Instance.MainCanvasController == null)
                return;

            var homePanel = UIController.Instance.MainCanvasController.HomePanelController;

            if (homePanel == null)
                return;

            var settingPanel = homePanel.SettingOptionPanelController;

            if (settingPanel == null)
                return;

            // A second click on the tenant button closes an open popover instead of reopening it.
            if (settingPanel.IsVisible)
            {
                settingPanel.Hide(true);
            }
            else
            {
                if (_tenantButtonRectTransform == null || _panelScrollRect == null || _panelScrollRect.content == null)
                    return;

                // Old cells are cleared before the popover opens. The list then fills in when the
                // server callback arrives.
                settingPanel.Clear();

                // Target height = button y + scroll offset + half the button height. Example:
                // button y -400, content scrolled to 250, height 80 gives -400 + 250 + 40 = -110.
                settingPanel.Show(true, _tenantButtonRectTransform.anchoredPosition.y + Mathf.Abs(_panelScrollRect.content.anchoredPosition.y) + _tenantButtonRectTransform.sizeDelta.y * 0.5f);

                ServerManager.Instance.RequestTenantList(tenantList =>
                    {
                        // A null list leaves the popover open but empty.
                        if (tenantList == null)
                            return;

                        List<ListPopover.Cell> cellList = new List<ListPopover.Cell>();

                        foreach (var tenant in tenantList)
                        {
                            // Null entries are skipped both here and in the logo loop below.
                            if (tenant == null) continue;
                            var newCell = new ListPopover.Cell(UIController.Instance.DefaultProJigLogo, tenant.Name,
                                () =>
                                {
                                    LoadingIndicatorCanvasController.StartLoadingIndicator("setTenant", "Switching teams...");

                                    // The loading indicator uses the key "setTenant" for both
                                    // start and stop, so it is cleared when SetTenant calls back.
                                    AccountManager.Instance.SetTenant(tenant.ID, _ =>
                                    {
                                        LoadingIndicatorCanvasController.StopLoadingIndicator("setTenant");

                                        // homePanel was captured at click time and is checked
                                        // again, because this runs after an asynchronous tenant
                                        // switch.
                                        if (homePanel != null && homePanel.SettingOptionPanelController != null)
                                        {
                                            homePanel.SettingOptionPanelController.Hide();
                                        }

                                        if (homePanel != null && homePanel.CreatePanelController != null)
                                        {
                                            homePanel.CreatePanelController.ResetShareFilterDropdown(false);
                                            homePanel.CreatePanelController.Refresh(true);
                                        }
                                    });
                                });
                            cellList.Add(newCell);
                        }

                        // Cells are sorted alphabetically by tenant name. The returned cell
                        // objects are kept for the logo matching below.
                        var cells = settingPanel.Populate(cellList.OrderBy(x => x.Text).ToList());

                        if (cells == null)
                            return;

                        foreach (var tenant in tenantList)
                        {
                            if (tenant == null || !tenant.HasTenantStyleImage) continue;
                            
                            ServerManager.Instance.RequestTenantImage(tenant.ID, tenantLogo =>
                            {
                                // Cells are matched to tenants by the cell GameObject's name. If
                                // two tenants share a name, both logos go to the first matching
                                // cell.
                                var cell = cells.FirstOrDefault(t => t != null && t.name == tenant.Name);

                                if (tenantLogo != null && cell != null)
                                {
                                    cell.SetImage(tenantLogo.ToSprite());
                                }
                            });
                        }
                    },
                    AccountManager.Instance.JigUserId);
            }
        }

        public void OnUnitsButtonClicked()
        {
        }

        public void OnLogoutButtonClicked()
        {
            // Logout passes true for both the remote-logout and client-id flags. When offline, the
            // user must confirm first.
            AreYouSureOfflinePrompt(() => LogOut(true,true));
        }

		public void OnDeleteAccountButtonClicked()
        {
	        // Staff accounts get a refusal popup and return early, before any deletion popup is
	        // shown.
	        if (AccountManager.Instance.IsQuanoRenStaff)
	        {
		        var popup = UIManager.Instance.PopupMedia;
                
		        popup.Configure("Come on!", "You work here! You can't just leave without saying bye to Morgan.", checkboxLabel: "Don't show this again");
                
		        popup.Show(PopupButton.Primary("I'm sorry, I'll stay."));
		        return;
	        }
	        
	        var popup2 = UIManager.Instance.PopupMedia;
                
	        popup2.Configure("Are you sure?", "Your account and all of its associated data will be <b>permanently deleted</b> from our servers.\nAll your hard work, all your beautiful Jigs, gone forever.", checkboxLabel: "Don't show this again");
                
	        // Cancel is the primary button. Choosing the secondary button logs a deletion request
	        // with the account email, then shows a farewell popup.
	        popup2.Show(PopupButton.Primary("Cancel"), 
		        PopupButton.Secondary("Delete my account", () => 
		        {	

					JigAnalytics.LogAccountDeletionRequested(AccountManager.Instance.Email);
                    
			        var popup = UIManager.Instance.PopupMedia;
                
			        popup.Configure("Bon voyage!", "You have been our friend. That in itself is a tremendous thing.\n\nYou will receive a confirmation email soon.", checkboxLabel: "Don't show this again");
                
			        popup.Show(PopupButton.Primary("Ok"));
		        })
	        );
        }
        
        private void AreYouSureOfflinePrompt(System.Action confirmedCallback)
        {
            // Offline, the action runs only from the popup's Logout button. Online, it runs at
            // once with no prompt.
            if (ServerManager.Instance.AppearsToBeOffline)
            {
                var popup = UIManager.Instance.PopupMedia;
                
                popup.Configure("Are you sure?", "It looks like you're offline right now. If you logout you won't be able to log back in unless you're online again.", checkboxLabel: "Don't show this again");
                
                popup.Show(PopupButton.Cancel("Cancel"), PopupButton.Primary("Logout", () => confirmedCallback()));
            }
            else
            {
                confirmedCallback();
            }
        }

        public void OnLoginButtonClicked()
        {
            UIController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            
            UpdateUnitsButtonLabelText(GameManager.Instance.CurrentUnits.ToString());
            ToggleLoginLogoutButtons(Security.IsLoggedIn());
            // Every listener added here is removed in OnDisable, so events don't reach the panel
            // while it is disabled.
            EventManager.StartListening(Events.UserLoggedIn, OnUserLoggedIn);
            EventManager.StartListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StartListening(Events.TenantDataRead, OnTenantDataRead);
            EventManager.StartListening(Events.UnitsChanged, OnUnitsChanged);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // The null check avoids a failure when the UI controller no longer exists at the time
            // this object is disabled.
            if (UIController.Instance != null)
            {
                UIController.Instance.MainCanvasController.HomePanelController.SettingOptionPanelController.Hide(false);
            }
            EventManager.StopListening(Events.UserLoggedIn, OnUserLoggedIn);
            EventManager.StopListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StopListening(Events.TenantDataRead, OnTenantDataRead);
            EventManager.StopListening(Events.UnitsChanged, OnUnitsChanged);
        }

        private void OnUnitsChanged(object arg0, object arg1)
        {
            // arg0 is the new units value; its ToString() becomes the label. The settings popover
            // is closed as well.
            UpdateUnitsButtonLabelText(arg0.ToString());
            UIController.Instance.MainCanvasController.HomePanelController.SettingOptionPanelController.Hide();
        }

        private void OnTenantDataRead(object arg0, object arg1)
        {
            SetForTenant();
        }

        private void OnUserLoggedIn(object arg0, object arg1)
        {
            ToggleLoginLogoutButtons(true);
        }

        private void OnUserLoggedOut(object arg0, object arg1)
        {
            UIController.Instance.MainCanvasController.HomePanelController.SettingOptionPanelController.Hide(false);
            // The tenant button is hidden straight away. It returns only when SetForTenant runs
            // again with tenant tokens.
            _tenantButton.gameObject.SetActive(false);
            ToggleLoginLogoutButtons(false);
        }

        private void ToggleLoginLogoutButtons(bool isLoggedIn)
        {
            _loginButton.gameObject.SetActive(!isLoggedIn);
            _logoutButton.gameObject.SetActive(isLoggedIn);

            // Only one of login and logout is ever shown. The email is cleared on logout so it is
            // not left in the hidden label.
            _emailLabel.text = isLoggedIn ? AccountManager.Instance.Email : "";
            _emailLabel.gameObject.SetActive(isLoggedIn);
        }

        public void ToggleNotificationsPanelValueChanged(bool value)
        {
            // The panel is instantiated under the main canvas the first time it is needed.
            if (_spawnedNotificationTestPanel == null)
            {
                _spawnedNotificationTestPanel = Instantiate(_notificationTestPanelPrefab, UIController.Instance.MainCanvas.transform);
            }

            _spawnedNotificationTestPanel.ShowPanel(value, OnNoticeTestPanelClosed);
        }

        private void OnNoticeTestPanelClosed()
        {
            // When the test panel closes, the staff switch is set back to off.
            _notificationTestPanelSwitch.SetIsOn(false, false, false);
        }

        public void OnCustomBrandingButtonClicked()
        {
            OpenUrlWrapper.OpenUrl(WebUrls.DASHBOARD_CUSTOM_BRANDING);
        }

        public void OnShowJigAnchorButtonClicked()
        {
            UIController.Instance.MainCanvasController.JigAnchorPopupController.Show();
        }
    }
}
