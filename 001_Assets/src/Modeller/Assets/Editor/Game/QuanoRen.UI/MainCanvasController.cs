/*
 * Collects references to the panels and popups on the main UI canvas, and manages their setup and
 * their reactions to app events. Awake caches the canvas components, shows an environment badge
 * for non-production servers, initialises the colour picker and hides legacy panels. Start then
 * picks the thumbnail overlay and instruction panel that match the device category. While the
 * component is enabled it listens for jig, workspace and logout events and passes each one to the
 * panel controllers it concerns. Other code reaches those panels through this object's public
 * fields and properties.
 */
using DG.Tweening;
using QuanoRen.Core.Sharing;
using QuanoRen.Core.UI;
using QuanoRen.UIToolkit;
using QuanoRen;
using QuanoRen.Core;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QuanoRen.UI
{
    /// <summary>
    /// Unity adds a Canvas when this component is added in the editor, so the
    /// GetComponent&lt;Canvas&gt;() call in Awake has a component to find.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class MainCanvasController : MonoBehaviour
    {
        /// <summary>
        /// Rect and Canvas are set in Awake and stay null until it runs.
        /// </summary>
        public RectTransform Rect { get; private set; }
        public Canvas Canvas { get; private set; }
        
        [Header("Debug")]
        [SerializeField] private GameObject _environmentDebugPanel;

        /// <summary>
        /// The iPhone overlay is chosen only for devices that are neither Desktop nor Tablet.
        /// </summary>
        [Header("iPhone")]
        [SerializeField] private ThumbnailOverlayController _thumbnailOverlay_IPHONE;
        /// <summary>
        /// The iPad overlay serves both Desktop and Tablet devices in SetForDevice.
        /// </summary>
        [Header("iPad")]
        [SerializeField] private ThumbnailOverlayController _thumbnailOverlay_IPAD;
        /// <summary>
        /// The Header attributes only group fields in the Inspector, so this popup is not limited
        /// to desktop by anything in this class.
        /// </summary>
        public QRCodePopupController QRCodePopup => _qrCodePopupController;

		
		
        [Header("Desktop")]
        [SerializeField] private StageInstructionPanelController _stageInstructionPanel_DESKTOP;
        [SerializeField] private QRCodePopupController _qrCodePopupController;
        
        
        
        /// <summary>
        /// These two properties are assigned in SetForDevice, which Start calls, so code that reads
        /// them before Start runs gets null.
        /// </summary>
        public ThumbnailOverlayController ThumbnailOverlayController { get; private set; }
        public StageInstructionPanelController StageInstructionPanelController { get; private set; }




        /// <summary>
        /// Tablets and phones share this one instruction panel, and desktop uses its own.
        /// </summary>
        [Header("Generic UI (Mobile)")]
        [SerializeField] private StageInstructionPanelController _stageInstructionPanel_MOBILE;

        /// <summary>
        /// The public fields below are assigned in the Inspector. In this class only
        /// NavigationBarController and ToolBarController are null-checked before use.
        /// </summary>
        [Header("Generic UI (All platforms)")]
        public ToolBarController ToolBarController;
        public HomePanelController HomePanelController;
        public NavigationBarController NavigationBarController;
        public ModelStorePanelController ModelStorePanelController;
        public StageRibbonPanelController StageRibbonPanelController;
        public SignupPanelController SignupPanelController;
        public NotificationPanelController NotificationPanelController;
        public AdvicePanelController AdvicePanelController;
        public DuplicatePanelController DuplicatePanelController;
        public OnboardingPanelController OnboardingPanelController;
        public VersionPanelController VersionPanelController;
        public ActionsPanelController ActionsPanelController;
        public DeviceInspectorPanelController DeviceInspectorPanelController;
        public UpgradePopupPanelController ViewerUpgradePopupController;
        public PerformancePanelController PerformancePanelController;
        public WorkspaceController WorkspaceController;
        public SampleCADPopupController SampleCADPopupController;
        public UpgradeDriverPopupController UpgradeDriverPopupController;
        public GenericUpgradeDriverPopup GenericUpgradeDriverPopupController;
        public PasswordPromptPopupController PasswordPromptPopupController;
        public OpenInAVPPopupController OpenInAvpPopupController;
        public JigAnchorPopupController JigAnchorPopupController;
        public UserInfoFormController UserInfoFormController;
        public UnlockAVPPopupController UnlockAVPPopupController;
        public BookADemoPopupController BookADemoPopupController;
        public AutoUpdateToastNotificationController AutoUpdateToastNotificationController;
        

        [SerializeField] private ReplaceObjectPopupController _replaceObjectPopupController;
        public ReplaceObjectPopupController ReplaceObjectPopup => _replaceObjectPopupController;

        /// <summary>
        /// This popup is exposed only as the PopupBase type, so callers get only the base popup
        /// members.
        /// </summary>
        [SerializeField] private PopupBase _selectWholeObjectPopupController;
        public PopupBase SelectWholeObjectPopup => _selectWholeObjectPopupController;

        [SerializeField] private AutoPlayPopupController _autoPlayPopupController;

        public AutoPlayPopupController AutoPlayPopupController => _autoPlayPopupController;

        [SerializeField]
        private ModelHeroPanelController _modelHeroPanel;

        public ModelHeroPanelController ModelHeroPanel => _modelHeroPanel;

        /// <summary>
        /// JigSettings and NavigationBar are read from the UIManager singleton on each access and
        /// return null while no UIManager instance exists.
        /// </summary>
        public JigSettingsPanel JigSettings => JigSingleton<UIManager>.Instance != null ? JigSingleton<UIManager>.Instance.JigSettings : null;

        public NavigationBarPanel NavigationBar => JigSingleton<UIManager>.Instance != null ? JigSingleton<UIManager>.Instance.NavigationBar : null;

        [SerializeField]
        private HeroPanelController _heroPanelController;

        public HeroPanelController HeroPanelController => _heroPanelController;

        [SerializeField]
        private NewsPanelController _newsPanelController;
        public NewsPanelController NewsPanelController => _newsPanelController;

        [SerializeField] 
        private DemoSplashController _demoSplashController; 

        public DemoSplashController DemoSplashController 
        { 
            get { return _demoSplashController; } 
        }

        [SerializeField]
        private GenericColorPicker _genericColorPicker;

        public GenericColorPicker GenericColorPicker => _genericColorPicker;

        [SerializeField]
        private SharingPanelController _sharingPanelController;
        public SharingPanelController SharingPanelController => _sharingPanelController;

        [SerializeField]
        private InformationPopupController _informationPopupController;
        public InformationPopupController InformationPopupController => _informationPopupController;

        [SerializeField]
        private SaveModelPopupController _saveModelPopup;
        public SaveModelPopupController SaveModelPopup => _saveModelPopup;

        [SerializeField]
        private WebViewController _globalWebView;
        public WebViewController GlobalWebview => _globalWebView;

        [SerializeField]
        private TooltipPanelController _tooltipPanel;
        public TooltipPanelController TooltipPanel => _tooltipPanel;

        [SerializeField]
        private Image _flashImage;
        public Image FlashImage => _flashImage;

        [Header("AR")]
		public ARTransitionController ARTransitionController;
        [SerializeField] private ARUIPanelController _arUIPanelController;
        public ARUIPanelController ARUIPanelController => _arUIPanelController;
		public GameObject ARPlacementText;
        
        
		
		
		
		


		


        /// <summary>
        /// Order matters here: Rect and Canvas are cached before anything else, and the colour
        /// picker is initialised during Awake so it is ready before any Start method runs.
        /// </summary>
        private void Awake()
        {
	        Rect = GetComponent<RectTransform>();
	        Canvas = GetComponent<Canvas>();
            
            // The check reads ServerManager's DefaultEnvironment, but SetEnvironmentDebugBar
            // decides colour and label from ServerIOCore.CurrentEnvironment.
            if (JigSingleton<ServerManager>.Instance.DefaultEnvironment != Environments.ProdUS)
                SetEnvironmentDebugBar();

            _genericColorPicker.Init();
            HideLegacyJigSettingsPanels();
            HideLegacyNavigationBar();
        }

        private void HideLegacyNavigationBar()
        {
            // This prevents legacy bottom nav bar functionality
            // Just in case it is accidentally serialized.
            if (NavigationBarController != null)
                NavigationBarController.gameObject.SetActive(false);
        }

        /// <summary>
        /// Passing true includes inactive children, so every JigSettingsPanelController under this
        /// canvas is deactivated, even ones under inactive parents.
        /// </summary>
        private void HideLegacyJigSettingsPanels()
        {
            JigSettingsPanelController[] jigSettingsPanels = GetComponentsInChildren<JigSettingsPanelController>(true);
            foreach (var t in jigSettingsPanels)
            {
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The method is public, so other code can call it again to refresh the badge. ProdUS and
        /// ProdUS-like ProdEU return at once with the panel hidden. Every other environment
        /// activates the panel and then sets a tint and label. An environment that matches no
        /// branch leaves the panel active with whatever colour and text it already had.
        /// </summary>
        public void SetEnvironmentDebugBar()
        {
            if (ServerIOCore.CurrentEnvironment == Environments.ProdUS || ServerIOCore.CurrentEnvironment == Environments.ProdEU)
            {
                _environmentDebugPanel.SetActive(false);
                return;
            }

            _environmentDebugPanel.SetActive(true);
            if (ServerIOCore.CurrentEnvironment == Environments.Dev)
            {
                // GetComponentInChildren looks at the panel object itself first and then its
                // children, so the first Image and TMP_Text found in that order receive the colour
                // and label.
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.red.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "DEV";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.Staging)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.blue.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "STAGING";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.Test)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.magenta.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "TEST";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.Feature1)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.yellow.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "FEATURE1";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.Feature2)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.green.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "FEATURE2";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.Fang1)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.green.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "FANG1";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.ProdEU)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.green.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "PROD (EU)";
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.ProdUS)
            {
                _environmentDebugPanel.SetActive(false);
            }
            else if (ServerIOCore.CurrentEnvironment == Environments.Feature3)
            {
                _environmentDebugPanel.GetComponentInChildren<Image>().color = Color.cyan.DuplicateWithAlpha(0.7f);
                _environmentDebugPanel.GetComponentInChildren<TMP_Text>().text = "FEATURE3";
            }
        }

        /// <summary>
        /// The device is applied once here. A later change to CurrentDevice does not switch the
        /// panels unless SetForDevice is called again.
        /// </summary>
        private void Start()
        {
            SetForDevice(JigSingleton<GameManager>.Instance.CurrentDevice);
        }

        /// <summary>
        /// Desktop gets the iPad overlay and the desktop instruction panel. Tablet gets the iPad
        /// overlay and the mobile panel. Any other category gets the iPhone overlay and the mobile
        /// panel. The instruction panel that is not chosen is deactivated, so only one is visible.
        /// </summary>
        void SetForDevice(DeviceCategory deviceCategory)
        {
            if (deviceCategory == DeviceCategory.Desktop)
            {
                ThumbnailOverlayController = _thumbnailOverlay_IPAD;
                StageInstructionPanelController = _stageInstructionPanel_DESKTOP;
                _stageInstructionPanel_MOBILE.gameObject.SetActive(false);
                _stageInstructionPanel_DESKTOP.gameObject.SetActive(true);
            }
            else if (deviceCategory == DeviceCategory.Tablet)
            {
                ThumbnailOverlayController = _thumbnailOverlay_IPAD;
                StageInstructionPanelController = _stageInstructionPanel_MOBILE;
                _stageInstructionPanel_DESKTOP.gameObject.SetActive(false);
                _stageInstructionPanel_MOBILE.gameObject.SetActive(true);
            }
            else
            {
                ThumbnailOverlayController = _thumbnailOverlay_IPHONE;
                StageInstructionPanelController = _stageInstructionPanel_MOBILE;
                _stageInstructionPanel_DESKTOP.gameObject.SetActive(false);
                _stageInstructionPanel_MOBILE.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The panel is shown only outside demo mode and while PlayerPrefs has no
        /// "hasSeenWelcomePanel" key. Nothing in this method sets that key, so each call shows the
        /// panel again until other code stores it.
        /// </summary>
        public void ShowOnboardingPanel()
        {
            if (!JigSingleton<ServerManager>.Instance.IsDemo && !PlayerPrefs.HasKey("hasSeenWelcomePanel"))
            {
                OnboardingPanelController.Show();
            }
        }

        /// <summary>
        /// Nothing is shown while a jig load is pending or in demo mode. Otherwise exactly one of
        /// three branches runs: the startup panel, the news panel, or first-run seeding of
        /// "lastUpdateSeen".
        /// </summary>
        public void ShowNewsPanel()
        {
            if (JigSingleton<LinkManager>.Instance.CurrentPendingJigLoad.Exists() ||
                JigSingleton<ServerManager>.Instance.IsDemo)
            {
                return;
            }

            // The startup panel needs SocksData present with GoodMorning and EnableStartupPanel
            // both true, and "socksStartPanelSeen" at 0. GetInt returns 0 when that key is
            // missing.
            if (JigSingleton<DemoManager>.Instance.SocksData != null &&
                JigSingleton<DemoManager>.Instance.SocksData.GoodMorning &&
                JigSingleton<DemoManager>.Instance.SocksData.EnableStartupPanel &&
                PlayerPrefs.GetInt("socksStartPanelSeen")==0)
            {
                JigSingleton<DemoManager>.Instance.ShowSocksPanel("startup");
                // On a first run the current update ID is stored as well, so updates that already
                // exist will not open the news panel on a later launch.
                if (!PlayerPrefs.HasKey("lastUpdateSeen"))
                {
                    PlayerPrefs.SetInt("lastUpdateSeen", JigSingleton<UIController>.Instance.MainCanvasController.NewsPanelController.LastUpdateId);
                }
            }
            else if (PlayerPrefs.HasKey("lastUpdateSeen") &&
                     PlayerPrefs.GetInt("lastUpdateSeen") <
                     JigSingleton<UIController>.Instance.MainCanvasController.NewsPanelController.LastUpdateId &&
                     !JigSingleton<UIController>.Instance.MainCanvasController.NewsPanelController.Visible)
            {
                // The news panel opens only when the stored ID is below LastUpdateId and the panel
                // is not already visible. For example, stored 4 with LastUpdateId 6 opens it,
                // while stored 6 does nothing. This branch does not write a new stored value.
                JigSingleton<UIController>.Instance.MainCanvasController.NewsPanelController.Show();
            }
            else if (!PlayerPrefs.HasKey("lastUpdateSeen"))
            {
                // With no key stored, the current ID is recorded and the panel stays hidden, so
                // only later updates will open it.
                PlayerPrefs.SetInt("lastUpdateSeen", JigSingleton<UIController>.Instance.MainCanvasController.NewsPanelController.LastUpdateId);
            }
        }

        public void GoToQuanoRenAppstorePage()
        {
            OpenUrlWrapper.OpenUrl("https://apps.example/app/id0000000000");
        }

        /// <summary>
        /// Asks ElementManager to make the hidden elements visible again.
        /// </summary>
        public void OnClickShowAllObjects()
        {
            JigSingleton<ElementManager>.Instance.ShowHiddenElements();
        }

        /// <summary>
        /// Behaves as if the home button had been pressed on the NavigationBar taken from
        /// UIManager, passing true.
        /// </summary>
        public void ReturnToHomePanel()
        {
            NavigationBar.OnHomeButtonClicked(true);
        }

        /// <summary>
        /// Each subscription here has a matching StopListening call in OnDisable with the same
        /// method group. The two lists must stay in step so a disabled canvas gets no events.
        /// </summary>
        void OnEnable()
        {
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);
            EventManager.StartListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StartListening(Events.JigBeganLoading, OnJigBeganLoading);
            EventManager.StartListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StartListening(Events.NewJigCreated, OnNewJigCreated);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkspace);
        }

        void OnDisable()
        {
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);
            EventManager.StopListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StopListening(Events.JigBeganLoading, OnJigBeganLoading);
            EventManager.StopListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StopListening(Events.NewJigCreated, OnNewJigCreated);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkspace);
        }

        /// <summary>
        /// For a new jig, the sample CAD popup opens before the workspace is notified.
        /// </summary>
        void OnNewJigCreated(object arg0, object arg1)
        {
            SampleCADPopupController.Show();
            WorkspaceController.OnNewJigCreated();
        }
        void OnEnteringWorkspace(object arg0, object arg1)
        {
            // The workspace object is activated before OnEnteringWorkSpace is called, so its
            // handler runs on an active object.
            WorkspaceController.gameObject.SetActive(true);
            WorkspaceController.OnEnteringWorkSpace();
        }
        void OnExitingWorkspace(object arg0, object arg1)
        {
            // On exit, the workspace is deactivated first and then notified through
            // OnExitingWorkSpace.
            WorkspaceController.gameObject.SetActive(false);
            WorkspaceController.OnExitingWorkSpace();

        }

        void OnJigBeganLoading(object arg0, object arg1)
        {
            // The information popup is closed as soon as any jig begins loading.
            _informationPopupController.gameObject.SetActive(false);
        }

        /// <summary>
        /// Logout clears the model store categories, hides the hero panel with true passed to Hide,
        /// and resets the home panel.
        /// </summary>
        void OnUserLoggedOut(object target, object data)
        {
            ModelStorePanelController.ClearCategoryList();
            HeroPanelController.Hide(true);
            HomePanelController.Reset();
        }

        void OnJigLoaded(object target, object data)
        {
            // The toolbar reset is skipped when no ToolBarController is assigned.
            if (ToolBarController != null)
                ToolBarController.Reset();

            // A loaded jig with zero models opens the sample CAD popup.
            if (DataManager.JigModelData.Models.Count == 0)
            {
                SampleCADPopupController.Show();
            }
        }

        void OnUnloadingJig(object target, object data)
        {
            // Resets the stage ribbon with false when a jig is unloading.
            StageRibbonPanelController.ResetRibbon(false);
        }

    }
}
