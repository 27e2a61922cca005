/*
 * Runs the create tab of the home screen, which shows the user's own jigs, the team's jigs
 * filtered by sharing, or a tutorials page. SetForDevice runs once and picks the _IPAD or _IPHONE
 * variant of each navigation button and dropdown; everything after it uses only those picked
 * fields. SetPanelContent is the one path for changing content: it clears the grid, marks the
 * state Populating, asks the server for jigs, and its callback calls PopulateList to fill the grid
 * before updating the count label or onboarding panel. Signup-panel login events, tenant-data
 * events and jig-deleted events re-enter parts of this path. OnEnable subscribes to these events
 * and OnDisable removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.UIToolkit;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using PlayerPrefs = UnityEngine.PlayerPrefs;

namespace QuanoRen.UI
{
    /// <summary>
    /// Adds team and tutorial tabs, share filtering, sign-in gating and create-button handling on
    /// top of the shared jig list panel. Theme colours are applied through ApplyTheme.
    /// </summary>
    public class CreatePanelController : JigListPanelController, IStylableUI
    {
        public bool ShouldRefreshJigList = false;

        [Header("Create panel components")]
        [SerializeField] private GameObject _searchPanel;
        [SerializeField] private Button _floatingCreateJigButton;
        [SerializeField] private CanvasGroup _floatingCreateJigCanvasGroup;
        [SerializeField] private RectTransform _floatingCreateJigRect;
        [SerializeField] private SimpleDropdown _jigSortDropdown_IPAD;
        [SerializeField] private SimpleDropdown _jigSortDropdown_IPHONE;
        /// <summary>
        /// Stays null until SetForDevice copies either the _IPAD or the _IPHONE dropdown into it,
        /// and RebuildSortDropdown skips its work while it is null.
        /// </summary>
        private SimpleDropdown _jigSortDropdown;
        [SerializeField] private SimpleDropdown _jigShareFilterDropdown_IPAD;
        [SerializeField] private SimpleDropdown _jigShareFilterDropdown_IPHONE;

        /// <summary>
        /// Stays null until SetForDevice picks a variant; while it is null, CurrentShareFilter
        /// falls back to SharedOnly and the share-filter rebuild adds no options.
        /// </summary>
        private SimpleDropdown _jigShareFilterDropdown;
        [SerializeField] private GameObject _tutorialTile;
        [SerializeField] private GameObject _getDesktopAppTile;
        [SerializeField] private GameObject _navigationBar_IPAD;
        [SerializeField] private TextMeshProUGUI _jigsCountLabel_IPAD;
        [SerializeField] private GameObject _headerLayout_IPAD;
        [SerializeField] private Image _headerShadow_IPAD;
        [SerializeField] private GameObject _navigationBar_IPHONE;
        [SerializeField] private SVGImage _sepraratorImage_IPHONE;
        [SerializeField] private JigGridAdapter _jigGrid;
        [SerializeField] private GameObject _tutorialPanel;
        [Space]
        [SerializeField] private GameObject _onboardingPanel;
        [SerializeField] private SVGImage _onboardingLabelBackgroundImage;
        [SerializeField] private Image _onboardingMainImage;
        [SerializeField] private TextMeshProUGUI _onboardingLabel;
        [SerializeField] private float _createButtonTransitionOffsetY = 6.0f;
        [SerializeField] private float _createButtonShadowAlphaTarget = 0.4f;
        [SerializeField] private float _createButtonAnimationDuration = 0.8f;
        [SerializeField] private Sprite _teamJigsOnboardingSprite;
        [SerializeField] private Sprite _sharedWithMeOnboardingSprite;
        [SerializeField] private Sprite _myJigsOnboardingSprite;

        [Header("Jigs navigation bar")]
        [SerializeField] private SwitchButton _myJigsButton_IPAD;
        [SerializeField] private SwitchButton _teamJigsButton_IPAD;
        [SerializeField] private SwitchButton _tutorialsButton_IPAD;

        [Space]
        [SerializeField] private SwitchButton _myJigsButton_IPHONE;
        [SerializeField] private SwitchButton _teamJigsButton_IPHONE;
        [SerializeField] private SwitchButton _tutorialsButton_IPHONE;
        
        /// <summary>
        /// These three point at either the _IPAD or the _IPHONE buttons after SetForDevice, and are
        /// null before it runs.
        /// </summary>
        private SwitchButton _myJigsButton;
        private SwitchButton _teamJigsButton;
        private SwitchButton _tutorialsButton;
        /// <summary>
        /// Makes SetForDevice a one-time setup, so calls to it from the base class and from Show
        /// after the first do nothing.
        /// </summary>
        private bool _hasBeenSetForDevice = false;
        
        [Header("Create new Jig Button IPAD")]
        [SerializeField] private Button _createJigButton_IPAD;

        [SerializeField] private LayoutElement _createJigButtonSpacingLayout;
        [SerializeField] private CanvasGroup _createButtonShadowCanvasGroup;
        [SerializeField] private AnimationCurve _createButtonAnimationCurve;

        [Header("Sign up")]
        [SerializeField] private GameObject _signUpOverlay;
        [SerializeField] private RectTransform _signUpOverlayLayoutRect;
        [SerializeField] private SignupPanelController _signupPanelController;

        /// <summary>
        /// Static, so the tab survives across instances; it is written only by SetPanelContent and
        /// Reset.
        /// </summary>
        public static PanelType CurrentPanelType { get; private set; }

        /// <summary>
        /// Maps each share-filter dropdown index to a filter type. RebuildShareFilter rebuilds it,
        /// and its length and order depend on the user's role.
        /// </summary>
        private readonly List<JigGridAdapter.JigShareFilterType> _shareFilterOptions = new List<JigGridAdapter.JigShareFilterType>();

        /// <summary>
        /// Tenant id seen on the last enable or tenant-data event; OnEnable compares it with the
        /// current tenant to detect a team switch.
        /// </summary>
        private int _currentJigTeamID;

        /// <summary>
        /// Reads the dropdown index through _shareFilterOptions. For a non-admin the list is
        /// [SharedOnly, SharedWithMe], so value 1 gives SharedWithMe and an out-of-range value 5 is
        /// clamped to 1. With no dropdown or no options it returns SharedOnly.
        /// </summary>
        private JigGridAdapter.JigShareFilterType CurrentShareFilter
        {
            get
            {
                if (_jigShareFilterDropdown != null && _shareFilterOptions.Count > 0)
                {
                    return _shareFilterOptions[Mathf.Clamp(_jigShareFilterDropdown.value, 0, _shareFilterOptions.Count - 1)];
                }

                return JigGridAdapter.JigShareFilterType.SharedOnly;
            }
        }

        public enum PanelType
        {
            MyJigs,
            TeamJigs,
            Tutorials
        }

        /// <summary>
        /// Each of the login-type callbacks passes a null error, so SetupAfterLogin takes its
        /// success branch.
        /// </summary>
        public void OnSignedUp()
        {
            SetupAfterLogin(null);
        }

        public void OnLoggedIn()
        {
            SetupAfterLogin(null);
        }

        /// <summary>
        /// Logging out only covers the panel with the sign-up overlay; the grid and the current tab
        /// are left as they are.
        /// </summary>
        public void OnLoggedOut()
        {
            _signUpOverlay.SetActive(true);
        }

        public void OnDidContinueWithSocial()
        {
            SetupAfterLogin(null);
        }

        /// <summary>
        /// The grid parameters are set here so they are in place before the grid gets any items in
        /// Start or later.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            _jigGrid.Parameters.Grid.MaxCellsPerGroup = -1;
            _jigGrid.Parameters.Grid.PreserveCellAspectRatio = false;
        }

        protected override void Start()
        {
            base.Start();

            // Only do this if Offline demo: look for Jig files on disk when CreatePanel is activated
            if (ServerManager.Instance.IsOfflineDemo)
            {
                // The offline demo reads jigs from local files instead of the server. The
                // activeInHierarchy check stops a panel that was hidden before the read finished
                // from being filled. The label reads "You have 1 Jig" for one jig and "You have 3
                // Jigs" for three.
                FileIOCore.GetJigListFromFile(false, delegate(List<JigMetaData> jigs)
                {
                    if (jigs != null && gameObject.activeInHierarchy)
                    {
                        PopulateList(jigs);
                        _jigsCountLabel_IPAD.text = $"You have {jigs.Count} Jig{(jigs.Count != 1 ? "s" : "")}";
                    }
                });
            }
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            if (_hasBeenSetForDevice) return;

            base.SetForDevice(deviceCategory);

            // Phone and Desktop use the _IPAD layout, and the floating create button is destroyed.
            // After Unity destroys it, the object compares equal to null, which is what the null
            // checks on _floatingCreateJigButton elsewhere depend on.
            if (deviceCategory == DeviceCategory.Phone || deviceCategory == DeviceCategory.Desktop)
            {
                _onboardingMainImage.gameObject.SetActive(true);
                _navigationBar_IPHONE.SetActive(false);
                _sepraratorImage_IPHONE.gameObject.SetActive(false);
                _navigationBar_IPAD.SetActive(true);
                _headerLayout_IPAD.SetActive(true);
                _headerShadow_IPAD.gameObject.SetActive(true);
                _myJigsButton = _myJigsButton_IPAD;
                _teamJigsButton = _teamJigsButton_IPAD;
                _tutorialsButton = _tutorialsButton_IPAD;
                _jigSortDropdown = _jigSortDropdown_IPAD;
                _jigShareFilterDropdown = _jigShareFilterDropdown_IPAD;
                Object.Destroy(_floatingCreateJigButton.gameObject);
            }
            else
            {
                _onboardingMainImage.gameObject.SetActive(false);
                _navigationBar_IPHONE.SetActive(true);
                _sepraratorImage_IPHONE.gameObject.SetActive(true);
                _navigationBar_IPAD.SetActive(false);
                _headerLayout_IPAD.SetActive(false);
                _headerShadow_IPAD.gameObject.SetActive(false);
                _myJigsButton = _myJigsButton_IPHONE;
                _teamJigsButton = _teamJigsButton_IPHONE;
                _tutorialsButton = _tutorialsButton_IPHONE;
                _jigSortDropdown = _jigSortDropdown_IPHONE;
                _jigShareFilterDropdown = _jigShareFilterDropdown_IPHONE;
                // Every other device category keeps the floating button, starting it invisible
                // until ShowFloatingButton fades it in.
                _floatingCreateJigCanvasGroup.alpha = 0;
            }

            if (ServerManager.Instance.IsOfflineDemo)
            {
                // In the offline demo the first persistent click listener of My Jigs is switched
                // off and the team and tutorial tabs are hidden, so only the list read from disk
                // remains.
                _myJigsButton.Button.onClick.SetPersistentListenerState(0, UnityEventCallState.Off);
                _teamJigsButton.gameObject.SetActive(false);
                _tutorialsButton.gameObject.SetActive(false);
            }

            // These calls must come after the dropdown fields are assigned above, because both
            // rebuild methods do nothing for a null dropdown.
            RebuildSortDropdown();
            RebuildShareFilter(false);

            _hasBeenSetForDevice = true;
        }

        /// <summary>
        /// Device setup is forced here if it has not run yet, so every later line can use the
        /// resolved buttons and dropdowns.
        /// </summary>
        public override void Show()
        {
            base.Show();

            if (!_hasBeenSetForDevice)
            {
                SetForDevice(GameManager.Instance.CurrentDevice);
            }

            // Online users who are not logged in get the login sidebar and the overlay; the
            // offline demo never asks for login.
            if (!ServerManager.Instance.IsOfflineDemo && !Security.IsLoggedIn())
            {
                UIController.Instance.MainCanvasController.HomePanelController.HomeSideBarController.Show(HomeSideBarPanel.Login);
                _signUpOverlay.SetActive(true);
            }
            else
            {
                UIController.Instance.MainCanvasController.HomePanelController.HomeSideBarController.Hide();
                _signUpOverlay.SetActive(false);
            }

            UIController.Instance.MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
            // The signup panel is switched back to sign-in mode on every show.
            _signupPanelController.SetModeToSignin();
            JigAnalytics.LogEnteredCreateTab(Security.IsLoggedIn(), AccountManager.Instance.IsPro);
        }

        public override void Hide()
        {
            base.Hide();
            JigAnalytics.LogLeftCreateTab(Security.IsLoggedIn(), AccountManager.Instance.IsPro);
        }

        /// <summary>
        /// Selecting without notify moves the highlight to My Jigs without reloading the grid, so
        /// the content itself is not refreshed here.
        /// </summary>
        public void Reset()
        {
            CurrentPanelType = PanelType.MyJigs;
            _myJigsButton.SelectWithoutNotify(true);
            _searchInputField.text = string.Empty;
        }

        /// <summary>
        /// A null or empty error means success; any other text is passed to the signup panel as a
        /// failed email login.
        /// </summary>
        public void SetupAfterLogin(string error)
        {
            if (error.IsNullOrEmpty())
            {
                UIController.Instance.MainCanvasController.HomePanelController.HomeSideBarController.Hide();
                _signUpOverlay.SetActive(false);

                // My Jigs is loaded only when nothing has been populated yet, so logging in again
                // keeps the tab that was already showing.
                if (CurrentState == State.Empty)
                {
                    SetPanelContent(PanelType.MyJigs, true);
                }

                // When the profile attributes are null, the null-conditional chain gives false and
                // the user info form is not shown.
                if (AccountManager.Instance.UserProfileAttributes?.IsMissingData() ?? false)
                {
                    UIController.Instance.MainCanvasController.UserInfoFormController.Show();
                }

                UpdateCreateButtonsVisibility();
            }
            else
            {
                UIController.Instance.MainCanvasController.SignupPanelController.OnLoginWithEmailFailed(error);
            }
        }

        /// <summary>
        /// With ignoreIfPopulating set, a request already in flight is left alone instead of being
        /// cancelled and restarted by SetPanelContent.
        /// </summary>
        public void Refresh(bool loading = true, bool ignoreIfPopulating = false)
        {
            if (ignoreIfPopulating && CurrentState == State.Populating) return;

            SetPanelContent(CurrentPanelType, loading);
        }

        /// <summary>
        /// Only My Jigs and Team Jigs change the label; on Tutorials it keeps its previous text.
        /// </summary>
        private void SetCurrentJigCountLabel(int jigCount)
        {
            switch (CurrentPanelType)
            {
                case PanelType.MyJigs:
                    _jigsCountLabel_IPAD.text = $"You have {jigCount} Jig{(jigCount != 1 ? "s" : "")}";
                    break;
                case PanelType.TeamJigs:
                    string jigsString = $"{jigCount} Jig{(jigCount != 1 ? "s" : "")}";
                    // The suffix follows the active filter. For example, 2 jigs under SharedWithMe
                    // read "2 Jigs shared with you"; SharedOnly, and any other value not listed,
                    // falls to the default "shared with your team".
                    switch (CurrentShareFilter)
                    {
                        case JigGridAdapter.JigShareFilterType.All:
                        case JigGridAdapter.JigShareFilterType.NonShared:
                            _jigsCountLabel_IPAD.text = jigsString + " made by your team";
                            break;
                        case JigGridAdapter.JigShareFilterType.SharedWithMe:
                            _jigsCountLabel_IPAD.text = jigsString + " shared with you";
                            break;
                        default:
                            _jigsCountLabel_IPAD.text = jigsString + " shared with your team";
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Shared entry point for every tab change and reload. The search field is cleared without
        /// notify so the grid's search filter handler does not fire. The state becomes Populating
        /// before the old populate is cancelled and the grid cleared, so Refresh callers with
        /// ignoreIfPopulating back off during the reload.
        /// </summary>
        private void SetPanelContent(PanelType panelType, bool loading)
        {
            _searchInputField.SetTextWithoutNotify(string.Empty);
            _onboardingPanel.SetActive(false);
            CurrentPanelType = panelType;

            CurrentState = State.Populating;
            CancelPopulateList();
            _jigGrid.Clear();

            UIController.Instance.StopShowBookADemoCoroutine();
            UIController.Instance.MainCanvasController.BookADemoPopupController.Hide();
            ToggleTutorialTiles(panelType == PanelType.Tutorials);

            // Tutorials makes no server request, so the state is set to Populated at once and the
            // method returns before the loading indicator starts.
            if (panelType == PanelType.Tutorials)
            {
                _tutorialsButton.Select();
                ShowFloatingButton();
                CurrentState = State.Populated;

                // The book-a-demo popup appears only while the "bookADemoPopupSeen" pref is still
                // 0 (its default when unset), only for free-tier accounts and only on Desktop or
                // Phone.
                if (PlayerPrefs.GetInt("bookADemoPopupSeen") == 0 && AccountManager.Instance.IsFreeTier)
                {
                    if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop ||
                            GameManager.Instance.CurrentDevice == DeviceCategory.Phone)
                    {
                        UIController.Instance.ShowBookADemoPopup(BookADemoPopupController.PopupType.HERE_TO_HELP);
                    }
                }

                return;
            }

            // The desktop-app tile is hidden for each load; TryDisplayGetDesktopAppTile can show
            // it again after a non-empty list is populated.
            _getDesktopAppTile.SetActive(false);

            // The floating button is hidden while loading; PopulateList fades it back in with
            // ShowFloatingButton.
            if (_floatingCreateJigButton != null)
            {
                _floatingCreateJigCanvasGroup.alpha = 0;
            }

            // The indicator key "RetrieveJigs" must match the key each server callback uses to
            // stop it. No indicator is started while the onboarding overlay is visible.
            if (loading && !UIController.Instance.MainCanvasController.OnboardingPanelController.IsVisible)
            {
                LoadingIndicatorCanvasController.StartLoadingIndicator("RetrieveJigs", Vector2.zero,
                    "Retrieving your Jigs");
            }

            // The share filter only applies to team jigs, so its dropdown is hidden on the My Jigs
            // tab.
            if (_jigShareFilterDropdown != null)
            {
                _jigShareFilterDropdown.gameObject.SetActive(panelType == PanelType.TeamJigs);
            }
            
            switch (panelType)
            {
                case PanelType.MyJigs
                    :
                    _myJigsButton.Select();
                    // The server list is narrowed to jigs owned by the user. The indicator is
                    // stopped even when the panel became inactive or the list came back null, so
                    // it never stays on screen.
                    ServerManager.Instance.DownloadProjectList(delegate(List<JigMetaData> jigs)
                    {
                        if (jigs != null && gameObject.activeInHierarchy)
                        {
                            List<JigMetaData> filteredJigs = jigs.Where(jig => jig.IsOwnedByUser()).ToList();
                            PopulateList(filteredJigs, TryDisplayGetDesktopAppTile);
                            SetCurrentJigCountLabel(filteredJigs.Count);

                            // An empty owned list shows onboarding text instead of a blank grid.
                            // The sprite is set only where the main image is active, which is
                            // Phone and Desktop.
                            if (filteredJigs == null || filteredJigs.Count == 0)
                            {
                                if (_onboardingMainImage.gameObject.activeSelf)
                                {
                                    _onboardingMainImage.sprite = _myJigsOnboardingSprite;
                                }

                                string onboardingMessage;
                                // The onboarding wording depends on whether this account may
                                // create jigs in the current team.
                                if (AccountManager.Instance.CreateJigsAllowed)
                                {
                                    onboardingMessage = "This is where you’ll find the Jigs you have created.\n\nHit the <b>New Jig</b> button to get started.";
                                }
                                else
                                {
                                    onboardingMessage = "You're not allowed to create Jigs in this team.\n\nIf you've been invited to this team, check the <b>Team Jigs</b> tab,\nor switch to a different team in the app <b>Settings</b>.";
                                }

                                _onboardingLabel.text = $"<b><size=125%>Your Jigs</size></b>\n\n{onboardingMessage}";
                                _onboardingPanel.SetActive(true);
                            }
                        }

                        LoadingIndicatorCanvasController.StopLoadingIndicator("RetrieveJigs");
                    });
                    break;

                case PanelType.TeamJigs:
                    _teamJigsButton.Select();
                    // The filter is read when the request is made, so switching the dropdown means
                    // calling SetPanelContent again.
                    ServerManager.Instance.RequestTenantJigs(delegate(List<JigMetaData> jigs)
                    {
                        // The "TeamJigsPanelSeen" pref makes the team-jigs introduction popup a
                        // one-time message. It runs before the active check, so it can appear even
                        // if the panel was hidden meanwhile.
                        if (PlayerPrefs.GetInt("TeamJigsPanelSeen") <= 0)
                        {
                            PlayerPrefs.SetInt("TeamJigsPanelSeen", 1);

                            UIController.Instance.MainCanvasController.InformationPopupController.SetText("Introducing Team Jigs", "You now have the option to automatically share some of your Jigs with your entire team. If you do so, this is where they will be. You can also decide to prevent other team members from re-sharing your Jigs, so you stay in control.");
                            UIController.Instance.MainCanvasController.InformationPopupController.Show();
                        }

                        // Onboarding is decided before the activeInHierarchy check, so both a null
                        // list and an empty list show it.
                        if (jigs == null || jigs.Count == 0)
                        {
                            // SharedWithMe gets its own title, sprite and text; every other filter
                            // gets the team welcome text.
                            bool isFilteringForSharedWithMeJigs = CurrentShareFilter == JigGridAdapter.JigShareFilterType.SharedWithMe;
                            
                            if (_onboardingMainImage.gameObject.activeSelf)
                            {
                                _onboardingMainImage.sprite = isFilteringForSharedWithMeJigs
                                        ? _sharedWithMeOnboardingSprite
                                        : _teamJigsOnboardingSprite;
                            }

                            string titleText = isFilteringForSharedWithMeJigs ? "Jigs shared with you" : "Welcome to your Team Jigs!";
                            string subText = isFilteringForSharedWithMeJigs
                                    ? AppStrings.CommonStrings.SHARED_WITH_ME_ONBOARDING_TEXT
                                    : "This is where you’ll find the Jigs that have been shared with your entire team.\n\nYou can turn on <b>Team access</b> in your Jig’s settings, and even disable re-sharing by other team members, so you stay in control.";
                            _onboardingLabel.text = $"<b><size=125%>{titleText}</size></b>\n\n{subText}";
                            _onboardingPanel.SetActive(true);
                        }

                        if (jigs != null && gameObject.activeInHierarchy)
                        {
                            PopulateList(jigs, TryDisplayGetDesktopAppTile);
                            SetCurrentJigCountLabel(jigs.Count);
                        }

                        LoadingIndicatorCanvasController.StopLoadingIndicator("RetrieveJigs");
                    }, CurrentShareFilter);
                    break;
            }
        }

        /// <summary>
        /// A null list leaves the grid and the state unchanged, but the populated event still fires
        /// and the floating button still animates. onComplete runs only when there is at least one
        /// jig, so the desktop tile never shows on an empty grid.
        /// </summary>
        private void PopulateList(List<JigMetaData> jigs, Action onComplete = null)
        {
            if (jigs != null)
            {
                _jigGrid.SetItems(jigs);
                CurrentState = State.Populated;
                if (jigs.Count > 0)
                {
                    onComplete?.Invoke();
                }
            }

            EventManager.TriggerEvent(Events.JigListPopulated, null, null);
            ShowFloatingButton();
        }

        private void DoCreateNewJigButtonAnimation()
        {
            if (!_createJigButton_IPAD.isActiveAndEnabled)
            {
                return;
            }

            DOTween.Kill(_createButtonShadowCanvasGroup);
            DOTween.Kill(_createJigButtonSpacingLayout);

            _createButtonShadowCanvasGroup.alpha = 0.0f;
            _createJigButtonSpacingLayout.preferredHeight = 0.0f;
            DOTween.To(() => _createJigButtonSpacingLayout.preferredHeight, x => _createJigButtonSpacingLayout.preferredHeight = x, _createButtonTransitionOffsetY,
                _createButtonAnimationDuration).SetEase(_createButtonAnimationCurve);
            _createButtonShadowCanvasGroup.DOFade(_createButtonShadowAlphaTarget, _createButtonAnimationDuration);
        }

        /// <summary>
        /// Old tweens are killed first so repeated calls restart cleanly. The button then rises
        /// from y 65 to y 110 while fading from 0 to 1 over 0.8 s.
        /// </summary>
        private void ShowFloatingButton()
        {
            if (_floatingCreateJigButton == null)
                return;

            DOTween.Kill(_floatingCreateJigRect);
            DOTween.Kill(_floatingCreateJigCanvasGroup);

            _floatingCreateJigRect.anchoredPosition = new Vector2(0, 65);
            _floatingCreateJigCanvasGroup.alpha = 0;
            _floatingCreateJigCanvasGroup.DOFade(1, 0.8f);
            _floatingCreateJigRect.DOAnchorPosY(110, 0.8f);
        }

        /// <summary>
        /// Both create buttons follow CreateJigsAllowed; the null checks cover the floating button
        /// destroyed on Phone and Desktop.
        /// </summary>
        private void UpdateCreateButtonsVisibility()
        {
            bool canCreateNewJig = AccountManager.Instance.CreateJigsAllowed;

            if (_floatingCreateJigButton != null)
            {
                _floatingCreateJigButton.gameObject.SetActive(canCreateNewJig);
            }

            if (_createJigButton_IPAD != null)
            {
                _createJigButton_IPAD.gameObject.SetActive(canCreateNewJig);
            }
        }

        /// <summary>
        /// Switches between the tutorial panel and the grid with its search bar. The _IPAD header
        /// is shown only outside Tutorials and only on Phone or Desktop.
        /// </summary>
        private void ToggleTutorialTiles(bool isOn)
        {
            _tutorialPanel.SetActive(isOn);
            _jigGrid.gameObject.SetActive(!isOn);
            _searchPanel.SetActive(!isOn);
            _headerLayout_IPAD.SetActive(!isOn && (GameManager.Instance.CurrentDevice == DeviceCategory.Phone ||
                                                       GameManager.Instance.CurrentDevice == DeviceCategory.Desktop));

            if (isOn)
            {
                // The tutorial tile is hidden only when offline mode is allowed and the app
                // appears offline.
                var showTutorialTile = !AccountManager.Instance.OfflineModeAllowed || !ServerManager.Instance.AppearsToBeOffline;
                var freeTierAndCouldCreateJig = AccountManager.Instance.CreateJigsAllowed;

                // With bool operands, & gives the same result as &&. The demo clause is false only
                // when IsDemo and IsOfflineDemo are both true.
                _tutorialTile.SetActive(
                    showTutorialTile & freeTierAndCouldCreateJig && (!ServerManager.Instance.IsDemo || !ServerManager.Instance.IsOfflineDemo)
                );
            }
        }

        /// <summary>
        /// Not shown on Desktop itself. Comparing with == false means a null profile gives null,
        /// not false, so no tile appears in that case.
        /// </summary>
        private void TryDisplayGetDesktopAppTile()
        {
            if (GameManager.Instance.CurrentDevice != DeviceCategory.Desktop)
            {
                if (AccountManager.Instance.UserProfileAttributes?.HasOpenedAppOnDesktop == false)
                {
                    _getDesktopAppTile.SetActive(true);
                    // Moving the tile to the last sibling lays it out after the other children of
                    // its parent.
                    _getDesktopAppTile.transform.SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// Adds one "Sort by" option per SortType in the order Enum.GetValues returns them.
        /// OnJigSortTypeDropdownValueChanged casts the index straight back to SortType, which holds
        /// only while the enum values are 0, 1, 2 and so on in order.
        /// </summary>
        private void RebuildSortDropdown()
        {
            if (_jigSortDropdown == null)
            {
                return;
            }

            SetDropdownOptions(_jigSortDropdown,
                Enum.GetValues(typeof(JigGridAdapter.SortType)).Cast<JigGridAdapter.SortType>().Select(sortType => "Sort by " + sortType.GetStringValue()));

            _jigSortDropdown.SetValueWithoutNotify((int)_jigGrid.CurrentSortType);
        }

        /// <summary>
        /// Team admins and super users get four filters, everyone else gets SharedOnly and
        /// SharedWithMe. The selection is then reset to SharedOnly, which is index 1 for admins and
        /// index 0 for others.
        /// </summary>
        private void RebuildShareFilter(bool notify)
        {
            _shareFilterOptions.Clear();

            if (_jigShareFilterDropdown != null)
            {
                if (AccountManager.Instance.IsTeamAdmin || AccountManager.Instance.IsSuperUser)
                {
                    _shareFilterOptions.Add(JigGridAdapter.JigShareFilterType.All);
                    _shareFilterOptions.Add(JigGridAdapter.JigShareFilterType.SharedOnly);
                    _shareFilterOptions.Add(JigGridAdapter.JigShareFilterType.SharedWithMe);
                    _shareFilterOptions.Add(JigGridAdapter.JigShareFilterType.NonShared);
                }
                else
                {
                    _shareFilterOptions.Add(JigGridAdapter.JigShareFilterType.SharedOnly);
                    _shareFilterOptions.Add(JigGridAdapter.JigShareFilterType.SharedWithMe);
                }

                SetDropdownOptions(_jigShareFilterDropdown, _shareFilterOptions.Select(filter => filter.GetStringValue()));
            }

            ResetShareFilterDropdown(notify);
        }

        /// <summary>
        /// Replaces the dropdown's whole option list with one option per label, in the order given.
        /// </summary>
        private static void SetDropdownOptions(SimpleDropdown dropdown, IEnumerable<string> labels)
        {
            SimpleDropdownOptionList options = new SimpleDropdownOptionList();

            foreach (string label in labels)
            {
                options.Add(new SimpleDropDownOption(label));
            }

            dropdown.JigOptions = options;
            dropdown.RefreshOptionsFromJigOptions();
        }

        public void ResetShareFilterDropdown(bool notify)
        {
            if (_jigShareFilterDropdown == null)
            {
                return;
            }

            // IndexOf returns -1 when SharedOnly is missing, for example when the list is empty;
            // Mathf.Max turns that into index 0.
            int value = Mathf.Max(0, _shareFilterOptions.IndexOf(JigGridAdapter.JigShareFilterType.SharedOnly));

            if (notify)
            {
                _jigShareFilterDropdown.value = value;
            }
            else
            {
                _jigShareFilterDropdown.SetValueWithoutNotify(value);
            }
        }

        /// <summary>
        /// Filtering happens inside the grid without a new server request; the clear button shows
        /// only while there is search text.
        /// </summary>
        public override void OnSearchInputFieldValueChanged(string searchString)
        {
            _jigGrid.SetSearchFilter(searchString);

            _clearSearchButton.gameObject.SetActive(searchString != String.Empty);
        }

        public void OnJigSortTypeDropdownValueChanged(int index)
        {
            JigGridAdapter.SortType sortType = (JigGridAdapter.SortType)index;
            _jigGrid.SetSortType(sortType);

            JigAnalytics.LogJigSortTypeChanged(sortType.ToString(), "create");
        }

        /// <summary>
        /// The index is not used directly, because SetPanelContent reads the new choice through
        /// CurrentShareFilter.
        /// </summary>
        public void OnJigShareFilterDropdownValueChanged(int index)
        {
            SetPanelContent(PanelType.TeamJigs, true);
        }

        protected override void OnDeleteJigModeChanged(bool isOn)
        {
            base.OnDeleteJigModeChanged(isOn);
            _jigGrid.IsDeleteJigModeActive = isOn;
        }

        public void OnMyJigsButtonClicked()
        {
            SetPanelContent(PanelType.MyJigs, true);
        }

        /// <summary>
        /// Users without team-jig access get a native alert and the tab does not change.
        /// </summary>
        public void OnTeamJigsButtonClicked()
        {
            if (!AccountManager.Instance.ViewTeamJigsAllowed)
            {
                AlertManager.ShowNativeAlert("Team Jigs", "Sorry, Team Jigs are only accessible to members of the team.");
            }
            else
            {
                SetPanelContent(PanelType.TeamJigs, true);
                JigAnalytics.LogEnteredTeamJigsTab(AccountManager.Instance.CurrentTenantId, AccountManager.Instance.CurrentTenant?.Name);
            }
        }

        public void OnTutorialsButtonClicked()
        {
            // Loading is false because the tutorials tab makes no server request.
            SetPanelContent(PanelType.Tutorials, false);
        }

        public void OnHelpCenterButtonClicked()
        {
            JigAnalytics.LogHelpButtonClicked("home");
            UIController.Instance.MainCanvasController.GlobalWebview.ShowWebPage("https://link.helpcenter.example/e/in-app-help-center");
        }

        /// <summary>
        /// Checks run in order: create permission, then a current tenant and connectivity, then the
        /// asynchronous capacity check with the account. Only a successful capacity check names the
        /// jig "Untitled" and creates it.
        /// </summary>
        public void OnCreateJigButtonClicked()
        {
            if (!AccountManager.Instance.CreateJigsAllowed)
            {
                GameManager.Instance.DisplayCannotCreateJigsPopup();
                return;
            }
            
            if (AccountManager.Instance.CurrentTenant == null || ServerManager.Instance.AppearsToBeOffline)
            {
                PopupMediaPanel popupMedia = UIManager.Instance.PopupMedia;
                popupMedia.Configure("Oops!", "It looks like your device is offline, or we can't connect to our servers. Please check your internet connection and try again.", PopupType.Info);
                popupMedia.Show(PopupButton.Primary("Ok"));
            }
            else
            {
                AccountManager.Instance.CanCreateNewJig(delegate(bool success)
                {
                    if (success)
                    {
                        DataManager.Instance.JigData.JigMetaData.ProjectName = "Untitled";
                        ServerManager.Instance.CreateNewJig("CreateTab", "Unknown");
                    }
                    else
                    {
                        GameManager.Instance.DisplayJigCapacityFeatureGate();
                    }
                });
            }
        }

        public void OnTutorialPressedDown()
        {
            // Pressing shrinks the tile to 95% over 0.2 s, and OnTutorialPressedUp eases it back
            // to full size.
            _tutorialTile.transform.DOScale(0.95f, 0.2f);
        }

        public void OnTutorialPressedUp()
        {
            _tutorialTile.transform.DOScale(1f, 0.2f)
                    .SetEase(UIController.HomePanelController.PressTileAnimCurve);
        }

        public void OnTutorialButtonClicked()
        {
            UIController.Instance.TutoController.BeginTutorial();
            JigAnalytics.LogTutorialStartedManually(DataManager.Instance.AppData.JigList.Count);
        }

        public void OnGetDesktopTileClicked()
        {
            if (UIController.Instance)
            {
                UIController.Instance.ShowDesktopAppPopup();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EventManager.StartListening(Events.TenantDataRead, OnTenantDataRead);
            EventManager.StartListening(Events.JigDeleted, OnJigDeleted);
            EventManager.StartListening(Events.ExitingHomePanel, OnExitingHomePanel);
            _signupPanelController.OnLoggedIn += OnLoggedIn;
            _signupPanelController.OnLoggedOut += OnLoggedOut;
            _signupPanelController.OnSignedUp += OnSignedUp;
            _signupPanelController.OnContinueWithSocial += OnDidContinueWithSocial;

            // Since teams may have been downloaded after this panel was initialized done with the first read data, check again
            // after the panel initializes to validate what teams (if any) information is available
            JigGridAdapter.JigShareFilterType cachedShareFilter = CurrentShareFilter;
            // The current filter is captured before the rebuild so that a change caused by a new
            // role or team can be detected afterwards.
            bool teamIdNotCached = _currentJigTeamID != AccountManager.Instance.CurrentTenantId;

            RebuildShareFilter(false);

            bool shareFilterChanged = cachedShareFilter != CurrentShareFilter;

            // After a team switch on the team tab, the content reloads: pro accounts stay on Team
            // Jigs, the rest fall back to My Jigs.
            if (CurrentPanelType == PanelType.TeamJigs && teamIdNotCached)
            {
                SetPanelContent(AccountManager.Instance.IsPro ? PanelType.TeamJigs : PanelType.MyJigs, true);
            }
            else if (CurrentPanelType == PanelType.TeamJigs && shareFilterChanged && Security.IsLoggedIn())
            {
                Refresh(true);
            }

            // Recorded after the comparisons above so that the next enable compares against this
            // team.
            _currentJigTeamID = AccountManager.Instance.CurrentTenantId;

            // Null before SetForDevice has run, so the visibility update is skipped then.
            if (_teamJigsButton != null)
            {
                _teamJigsButton.gameObject.SetActive(AccountManager.Instance.ViewTeamJigsAllowed);
            }

            UpdateCreateButtonsVisibility();
        }

        /// <summary>
        /// Mirrors OnEnable exactly, so a hidden panel no longer reacts to tenant, deletion or
        /// login events.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.TenantDataRead, OnTenantDataRead);
            EventManager.StopListening(Events.JigDeleted, OnJigDeleted);
            EventManager.StopListening(Events.ExitingHomePanel, OnExitingHomePanel);
            _signupPanelController.OnLoggedIn -= OnLoggedIn;
            _signupPanelController.OnLoggedOut -= OnLoggedOut;
            _signupPanelController.OnSignedUp -= OnSignedUp;
            _signupPanelController.OnContinueWithSocial -= OnDidContinueWithSocial;
        }

        private void OnExitingHomePanel(object arg0, object arg1)
        {
            UIController.Instance.StopShowBookADemoCoroutine();
        }


        /// <summary>
        /// Updating _currentJigTeamID here means the next OnEnable does not treat this tenant as a
        /// team switch.
        /// </summary>
        private void OnTenantDataRead(object arg0, object arg1)
        {
            _currentJigTeamID = AccountManager.Instance.CurrentTenantId;

            _teamJigsButton.gameObject.SetActive(AccountManager.Instance.ViewTeamJigsAllowed);
            UpdateCreateButtonsVisibility();
            RebuildShareFilter(false);
        }

        /// <summary>
        /// The jig id comes in as the event target; a missing, non-string or empty id is ignored.
        /// The count label is then recomputed from the grid after the removal.
        /// </summary>
        public void OnJigDeleted(object target, object data)
        {
            string jigId = target as string;
            if (string.IsNullOrEmpty(jigId))
            {
                return;
            }

            _jigGrid.RemoveItem(jigId);
            SetCurrentJigCountLabel(_jigGrid.JigCount);
        }

        /// <summary>
        /// Theme Color1 tints the separator at alpha 0.2 and the onboarding label background at
        /// 0.05. Because Unity's ColorBlock is a struct, it is copied, edited and assigned back so
        /// the button sees the change. The buttons stay transparent when normal or selected, and
        /// tint at 0.1 on highlight and 0.2 when pressed.
        /// </summary>
        public void ApplyTheme(JigUIStyle theme)
        {
            Color color = theme.GetColor(StyleColor.Color1);
            _sepraratorImage_IPHONE.color = color.DuplicateWithAlpha(0.2f);
            _onboardingLabelBackgroundImage.color = color.DuplicateWithAlpha(0.05f);

            var createJigButtonColors = _createJigButton_IPAD.colors;
            createJigButtonColors.normalColor = Color.clear;
            createJigButtonColors.highlightedColor = color.DuplicateWithAlpha(0.1f);
            createJigButtonColors.pressedColor = color.DuplicateWithAlpha(0.2f);
            createJigButtonColors.selectedColor = Color.clear;
            _createJigButton_IPAD.colors = createJigButtonColors;

            if (_floatingCreateJigButton != null)
            {
                _floatingCreateJigButton.colors = createJigButtonColors;
            }
        }
    }
}
