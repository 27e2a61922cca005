/*
 * Runs the app's home screen. At startup it keeps either the tablet or the phone tab bar, and it
 * fades and slides the panel in and out. It also passes events from the shared event manager on to
 * its child panels. Show marks Home as the current view and fires EnteringHomePanel;
 * OpenWorkShopUI fires ExitingHomePanel, whose handler hides this panel, then EnteringWorkspace.
 * Save and new-jig events set ShouldRefreshJigList, so the next entry to the panel reloads the
 * create list. Handlers are subscribed in OnEnable and removed in OnDisable, so events raised
 * while the object is disabled are missed here.
 */
using System.IO;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.Helpers;
using QuanoRen.Core.Sharing;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class HomePanelController : UIPanel
    {
        /// <summary>
        /// SetForDevice keeps one of these two bars and destroys the other's GameObject, so after
        /// Awake only _homeBarPanelController may be used.
        /// </summary>
        [SerializeField] private HomeBarPanelController _homeBarPanelController_IPAD;
        [SerializeField] private HomeBarPanelController _homeBarPanelController_IPHONE;
        /// <summary>
        /// Assigned only in SetForDevice, so it is null until Awake has run; the getter and
        /// SetUIForTenant depend on that order.
        /// </summary>
        private HomeBarPanelController _homeBarPanelController;
        [SerializeField] private HomeSideBarController _homeSideBarController;
        [SerializeField] private CreatePanelController _createPanelController;
        [SerializeField] private ContactPanelController _contactPanelController;
        [SerializeField] private ExplorePanelController _explorePanelController;
        [SerializeField] private TeamPanelController _teamPanelController;
        [SerializeField] private AppOptionsPanelController _appOptionsPanelController;
        [SerializeField] private ListPopover _settingsOptionPanelController;
        [SerializeField] private string _defaultJigCountText;
        [SerializeField] private AnimationCurve _pressTileAnimCurve;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private WebViewPopupController _webViewPopupController;

        public TMP_InputField jigNameInput;

        public HomeBarPanelController HomeBarPanelController { get { return _homeBarPanelController; } }

        public HomeSideBarController HomeSideBarController { get { return _homeSideBarController; } }

        public CreatePanelController CreatePanelController { get { return _createPanelController; } }

        public ContactPanelController ContactPanelController { get { return _contactPanelController; } }

        public ExplorePanelController ExplorePanelController { get { return _explorePanelController; } }

        public TeamPanelController TeamPanelController { get { return _teamPanelController; } }

        public AppOptionsPanelController AppOptionsPanelController { get { return _appOptionsPanelController; } }

        public ListPopover SettingOptionPanelController { get { return _settingsOptionPanelController; } }

        public WebViewPopupController WebViewPopupController { get { return _webViewPopupController; } }

        /// <summary>
        /// Static, so every instance shares it. It is written at the end of SetCurrentPanel, after
        /// HomePanelTabChanged fires, so listeners of that event still read the previous value.
        /// </summary>
        public static HomePanelType CurrentHomePanel { get; private set; }

        public AnimationCurve PressTileAnimCurve { get { return _pressTileAnimCurve; } }

        public override void Awake()
        {
            base.Awake();

            // NOTE:
            // We need this to always be set to true
            // such that API's which are called when the home panel is visible are called -
            _isVisible = true;

            // The device choice is made once; the unused bar is destroyed and cannot be brought
            // back later.
            SetForDevice(JigSingleton<GameManager>.Instance.CurrentDevice);
        }

        protected void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            // Desktop shares the tablet bar, and every other category, phones included, gets the
            // phone bar.
            if (deviceCategory == DeviceCategory.Ipad || deviceCategory == DeviceCategory.Desktop)
            {
                _homeBarPanelController = _homeBarPanelController_IPAD;
                Destroy(_homeBarPanelController_IPHONE.gameObject);
            }
            else
            {
                _homeBarPanelController = _homeBarPanelController_IPHONE;
                Destroy(_homeBarPanelController_IPAD.gameObject);
            }

            _homeBarPanelController.gameObject.SetActive(true);

            _respondToOrientation = JigSingleton<GameManager>.Instance.IPhoneX();

            // Phones run one layout pass at once with landscape-left passed in, so child panels
            // are sized before any orientation event arrives.
            if (deviceCategory == DeviceCategory.Iphone)
            {
                OnDeviceOrientationChanged(true);
            }

        }

        public void SetUIForTenant()
        {
            _homeBarPanelController.SetUIForTenant();
        }

        public override void Show()
        {
            base.Show();

            // DOKill(false) stops a running fade without completing it, so a SlideOut queued by
            // Hide's OnComplete never fires after this Show.
            _canvasGroup.DOKill(false);
            _canvasGroup.alpha = 1f;

            // Tweens back to x = 0 over half a second from the off-screen position that SlideOut
            // set.
            Rect.DOAnchorPosX(0f, 0.5f);

            JigSingleton<GameManager>.Instance.CurrentView = GameManager.AppView.Home;

            // The create list refresh runs directly here, and then EnteringHomePanel is broadcast
            // to other listeners.
            OnEnteringHomePanel();
            EventManager.TriggerEvent(Events.EnteringHomePanel);
        }

        public override void Hide()
        {
            // The override always animates; callers that need an instant hide use Hide(false).
            Hide(true);
        }

        public void Hide(bool doTransition = true)
        {
            if (doTransition)
            {
                // The slide and base Hide wait until the 0.3 second fade ends. A Show in between
                // cancels them through DOKill.
                _canvasGroup.DOFade(0f, 0.3f).OnComplete(() => SlideOut());
            }
            else
            {
                _canvasGroup.alpha = 0f;
                SlideOut();
            }
        }

        private void SlideOut()
        {
            // Parks the panel one canvas width to the left. For example, with a canvas 2048 wide,
            // x becomes -2048, which Show then tweens back to 0.
            Rect.anchoredPosition = new Vector2(-JigSingleton<UIController>.Instance.MainCanvasController.GetComponent<RectTransform>().sizeDelta.x, Rect.anchoredPosition.y);
            base.Hide();
        }

        /// <summary>
        /// Only Create and Team select their own tab, and every other value selects Explore.
        /// CurrentHomePanel still records the value that was passed in.
        /// </summary>
        public void SetCurrentPanel(HomePanelType panel)
        {
            switch (panel)
            {
                case HomePanelType.Create:
                    _homeBarPanelController.SelectTab(HomePanelType.Create);
                    break;
                case HomePanelType.Team:
                    _homeBarPanelController.SelectTab(HomePanelType.Team);
                    break;
                default:
                    _homeBarPanelController.SelectTab(HomePanelType.Explore);
                    break;
            }

            EventManager.TriggerEvent(Events.HomePanelTabChanged);

            CurrentHomePanel = panel;
        }

        /// <summary>
        /// Clears the create panel and the explore search; the selected tab is left as it is.
        /// </summary>
        public void Reset()
        {
            CreatePanelController.Reset();
            ExplorePanelController.OnClearSearchButtonClicked();
        }

        public void ShowDeleteJigPopup(string jigId)
        {
            // Staff delete without a prompt. The jig leaves local app data and JigDeleted fires
            // straight away, without waiting for the server; only the analytics log waits for the
            // callback.
            if (JigSingleton<AccountManager>.Instance.IsQuanoRenStaff)
            {
                JigSingleton<ServerManager>.Instance.DeleteProject(jigId, false, true, success =>
                {
                    JigAnalytics.LogJigDeleted(jigId);
                });
                JigSingleton<DataManager>.Instance.AppData.RemoveJig(jigId);

                EventManager.TriggerEvent(Events.JigDeleted, jigId);
            }
            else
            {
                // Ask for confirmation:
                JigSingleton<UIManager>.Instance.ShowPopup(
                    "Are you sure?",
                    "This Jig will be deleted permanently.",
                    PopupType.None,
                    true,
                    new[]
                    {
                        PopupButton.Cancel("Cancel"),
                        PopupButton.Primary("Delete Jig", () =>
                        {
                            // On the confirmed path, local removal and logging happen only when
                            // the server reports success, and no JigDeleted event is fired here.
                            JigSingleton<ServerManager>.Instance.DeleteProject(jigId, false, false, success =>
                            {
                                if (!success)
                                {
                                    return;
                                }

                                JigSingleton<DataManager>.Instance.AppData.RemoveJig(jigId);
                                JigAnalytics.LogJigDeleted(jigId);
                            });
                        })
                    });
            }
        }

        public void OnFacebookButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://facebook.com/quanoren/");
        }

        public void OnTwitterButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://twitter.com/quanoren");
        }

        public void OnWebsiteButtonClicked()
        {
            // The address is built from ServerIOCore.Domain, so it follows the domain the server
            // layer uses.
            OpenUrlWrapper.OpenUrl("https://" + ServerIOCore.Domain);
        }

        public void OnLearnTileButtonClicked(string url)
        {
            OpenUrlWrapper.OpenUrl(url);
        }

        /// <summary>
        /// Setting LastVersionNoteSeen to 0 creates the key. The next ShowVersionNote with a
        /// positive messageId is therefore shown instead of only recorded.
        /// </summary>
        public void OnUserLoggedIn(object target, object data)
        {
            JigSingleton<AccountManager>.Instance.SetDisplayName();
            JigSingleton<UIController>.Instance.SetUIForTenant();

            PlayerPrefs.SetInt("LastVersionNoteSeen", 0);
        }

        public void OnUserLoggedOut(object target, object data)
        {
            _createPanelController.ClearTileListImmediate();

            // After logout the tile list empties at once and the Create tab is selected.
            SetCurrentPanel(HomePanelType.Create);
        }

        /// <summary>
        /// With no stored key, the first note's id is recorded and nothing is shown. After that, a
        /// note shows only when its id is above the stored one: with 4 stored, note 5 shows and
        /// stores 5, and a second note 5 returns early.
        /// </summary>
        public void ShowVersionNote(JigVersionNote note)
        {
            if (!PlayerPrefs.HasKey("LastVersionNoteSeen"))
            {
                PlayerPrefs.SetInt("LastVersionNoteSeen", note.messageId);
                return;
            }

            if (PlayerPrefs.GetInt("LastVersionNoteSeen") >= note.messageId)
            {
                return;
            }

            var panel = JigSingleton<UIController>.Instance.MainCanvasController.VersionPanelController;

            // With hasMinimumVersion set, the single button only closes the panel; otherwise it
            // closes the panel and opens the store page.
            if (note.hasMinimumVersion)
            {
                panel.Set(note.title,
                note.message,
                null,
                new VersionPanelButton[] { new VersionPanelButton("Let's go!", panel.Hide) });
            }
            else
            {
                panel.Set(note.title,
                note.message,
                null,
                new VersionPanelButton[] { new VersionPanelButton("Update now", () =>
                {
                    panel.Hide();
                    OpenUrlWrapper.OpenUrl("https://apps.apple.com/us/app/quanoren/id0000000000");
                }) });
            }

            panel.Show();

            // The id is stored as soon as the panel is shown, not when a button is pressed, so the
            // same note does not return.
            PlayerPrefs.SetInt("LastVersionNoteSeen", note.messageId);
        }

        public void OnJigListPopulated(object target, object data)
        {
            LoadingIndicatorCanvasController.StopLoadingIndicator("RetrieveJigs");

            // RequestReview is called first on every populate. The desktop-app popup appears only
            // when it returns false and the device is not a desktop.
            if (!GameManager.RequestReview() && JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Desktop)
            {
                JigSingleton<UIController>.Instance.ShowDesktopAppPopup(false);
            }

            JigSingleton<UIController>.Instance.MainCanvasController.ShowNewsPanel();

            // Check if a pending Jig was to be loaded:
            if (JigSingleton<LinkManager>.Instance.CurrentPendingJigLoad.Exists())
            {
                // A pending load is only cleared here; this handler does not open the jig.
                JigSingleton<LinkManager>.Instance.ClearPendingJig();
            }
        }

        private void OnEnteringHomePanel()
        {
            // When not logged in, it returns before _isVisible is set and before any refresh.
            if (!Security.IsLoggedIn())
            {
                return;
            }

            _isVisible = true;

            // A flagged list gets a full Refresh, and the flag is then cleared so the next entry
            // does not reload again. Without the flag, Refresh(false) runs, and neither runs while
            // the create panel is hidden.
            if (_createPanelController.IsVisible)
            {
                // Only refresh then the list if the panel is actually open
                if (_createPanelController.ShouldRefreshJigList)
                {
                    _createPanelController.Refresh();
                    _createPanelController.ShouldRefreshJigList = false;
                }
                else
                {
                    // Checking if we need to refresh the list of jigs in case the jig we are loading in is new
                    _createPanelController.Refresh(false);
                }
            }
        }

        /// <summary>
        /// OpenWorkShopUI raises this event, so opening the workspace fades this panel out and
        /// closes the notification panel.
        /// </summary>
        private void OnExitingHomePanel(object target, object data)
        {
            Hide();

            JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Hide(0, false);
        }

        private void OnJigLoaded(object target, object data)
        {
            // Runs only when GameManager asks for it; otherwise a loaded jig leaves the home panel
            // in place.
            if (JigSingleton<GameManager>.Instance.OpenWorkshopOnJigLoaded)
            {
                OpenWorkShopUI();
            }
        }

        private void OnJigSaved(object target, object data)
        {
            _createPanelController.ShouldRefreshJigList = true;
        }

        /// <summary>
        /// A new jig flags the list and goes straight to the workspace, so the reload happens on
        /// the next return home.
        /// </summary>
        private void OnNewJigCreated(object target, object data)
        {
            _createPanelController.ShouldRefreshJigList = true;
            OpenWorkShopUI();
        }

        /// <summary>
        /// Moves to the workspace UI, after creating a new Jig or loading an existing one
        /// </summary>
        public void OpenWorkShopUI()
        {
            // The navigation bar shows and the EditingJig timer starts before ExitingHomePanel
            // hides this panel and EnteringWorkspace is broadcast.
            JigSingleton<UIController>.Instance.MainCanvasController.NavigationBar.Show();

            ActivityTimerManager.StartTimer("EditingJig");
            EventManager.TriggerEvent(Events.ExitingHomePanel);
            EventManager.TriggerEvent(Events.EnteringWorkspace);
        }

        private void OnDownloadingJigListFailed(object target, object data)
        {
            AlertManager.ShowGenericConnectionAlert("Oops!");
        }

        private void OnResolutionChanged(object arg0, object arg1)
        {
            if (!IsVisible)
            {
                // Only a hidden panel is moved. It goes one new canvas width to the left so it
                // stays off screen after a resize, while a visible panel stays where it is.
                Rect.anchoredPosition = new Vector2(-JigSingleton<UIController>.Instance.MainCanvasController.Rect.sizeDelta.x, Rect.anchoredPosition.y);
            }
        }

        protected override void OnDeviceOrientationChanged(bool isLandScapeLeft)
        {
            // Uses the bar kept by SetForDevice, which is why the phone layout pass there runs
            // only after that assignment.
            _homeBarPanelController.RecalculatePanelSize();
            _homeSideBarController.RecalculatePanel();

            _createPanelController.RecalculatePanelSize();
            _explorePanelController.RecalculatePanelSize();
            _contactPanelController.RecalculatePanelSize();
            _teamPanelController.RecalculatePanelSize();
            _settingsOptionPanelController.RecalculatePanelSize();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Each StartListening here has a matching StopListening in OnDisable with the same
            // handler; add or remove events in both lists together.
            EventManager.StartListening(Events.UserLoggedIn, OnUserLoggedIn);
            EventManager.StartListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StartListening(Events.JigListPopulated, OnJigListPopulated);
            EventManager.StartListening(Events.DownloadingJigListFailed, OnDownloadingJigListFailed);
            EventManager.StartListening(Events.ExitingHomePanel, OnExitingHomePanel);
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.JigSaved, OnJigSaved);
            EventManager.StartListening(Events.NewJigCreated, OnNewJigCreated);
            EventManager.StartListening(Events.ResolutionChanged, OnResolutionChanged);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            EventManager.StopListening(Events.UserLoggedIn, OnUserLoggedIn);
            EventManager.StopListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StopListening(Events.JigListPopulated, OnJigListPopulated);
            EventManager.StopListening(Events.DownloadingJigListFailed, OnDownloadingJigListFailed);
            EventManager.StopListening(Events.ExitingHomePanel, OnExitingHomePanel);
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.JigSaved, OnJigSaved);
            EventManager.StopListening(Events.NewJigCreated, OnNewJigCreated);
            EventManager.StopListening(Events.ResolutionChanged, OnResolutionChanged);
        }
    }
}
