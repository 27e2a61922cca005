using System;
using QuanoRen.Core;
using QuanoRen.Core.ServerResponse;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.UI;

// The app's state: the device it runs on, the view mode, the loaded jig and its flags, and the objects the jig hangs from.
// The members that reach the cluster's managers are in GameManager.Cluster.cs.
public class GameManager : JigSingleton<GameManager>
{
    public enum AppView
    {
        Home,
        Edit,
        View,
        Puck = Home
    }

    public enum ReplaceState
    {
        None,
        Pending,
        Replacing
    }

    public enum MeasurementUnits
    {
        Metric,
        Imperial
    }

    public const int TARGET_STANDARD_FRAME_RATE = 60;
    public const int TARGET_AR_FRAME_RATE = 30;

    // Whether elements play their effects (spins, ...) in the editor's preview.
    public static bool ShowEffects { get; set; }

    [SerializeField] private Light _directionalLight;
    [SerializeField] private GameObject _rootParent;
    [SerializeField] private GameObject _centreLock;
    [SerializeField] private bool _isViewer;
    [SerializeField] private Camera _mainCamera;
    [SerializeField] private Camera _uiCamera;
    [SerializeField] private GameObject _pRFB_ElementDescriptionPanel;
    [SerializeField] private string _appName = "quanoren-desktop";   // the desktop build's name, as LinkManager's Branch apps know it
    [SerializeField] private string _appShortName = "QuanoRen";
    [SerializeField] private int _jigElementLayerMaskIndex = 8;
    [SerializeField] private float _keyboardHeightPercent = 0.4f;
    [SerializeField] private GroundPlatform _groundPlatform;

    private Color _defaultCameraBackgroundColor;

    // Worked out on first read, so it is known in any Awake: the other objects' Awake lay themselves out for it.
    private DeviceCategory? _currentDevice;
    public DeviceCategory CurrentDevice { get => _currentDevice ??= DeviceOfScreen(); set => _currentDevice = value; }
    public Light DirectionalLight => _directionalLight;
    public GameObject RootParent { get => _rootParent; set => _rootParent = value; }
    public Vector3 RootParentScale { get; set; } = Vector3.one;
    public GameObject CentreLock => _centreLock;
    public bool IsViewer { get => _isViewer; set => _isViewer = value; }
    public Camera MainCamera => _mainCamera;
    public Camera UICamera => _uiCamera;
    public GroundPlatform GroundPlatform => _groundPlatform;
    public MeasurementUnits CurrentUnits { get; set; }
    public GameObject PRFB_ElementDescriptionPanel => _pRFB_ElementDescriptionPanel;

    public string AppName => _appName;
    public string AppShortName => _appShortName;
    public (string Version, string Build) AppVersionNumberDisplayString => ("v" + Application.version, Application.version);

    public string LoadingStage1String => "Loading Jig...";
    public string LoadingStage2String => "Loading models...";
    public string LoadingStage3String => "Loading textures...";
    public string LoadingStage4String => "Almost there...";

    public AppView CurrentView { get; set; } = AppView.Home;
    public bool IsDesktop => CurrentDevice == DeviceCategory.Desktop;
    public bool IsMobile => CurrentDevice != DeviceCategory.Desktop && CurrentDevice != DeviceCategory.None;
    public bool AnyIPhone() => CurrentDevice == DeviceCategory.Iphone || CurrentDevice == DeviceCategory.IphoneX;
    public bool IPhoneX() => CurrentDevice == DeviceCategory.IphoneX;
    public bool AnyIpad() => CurrentDevice == DeviceCategory.Ipad;

    // The loaded jig and how it is open.
    public bool IsJigLoaded { get; set; }
    public bool JigLoaded() => IsJigLoaded;
    public bool ViewOnly { get; set; }
    public bool IsJigLoadedForEditing => IsJigLoaded && !ViewOnly;
    public bool IsEditingJig => IsJigLoadedForEditing && CurrentView == AppView.Edit;
    public bool IsViewingExampleJig { get; set; }
    public bool IsJigSaved { get; set; } = true;
    public bool HasEnteredJig { get; set; }
    public bool WasJigTutorial { get; set; }
    public bool TutorialSeen { get; set; }
    public void SetTutorialSeen() => TutorialSeen = true;
    public bool OpenWorkshopOnJigLoaded { get; set; }

    // Editing modes.
    public bool IsAR { get; set; }
    public bool IsParenting { get; set; }
    // The snap controller's own state: it ends a snap by itself once the second point is placed.
    public bool IsSnapping => _snapController != null && _snapController.IsSnapping;
    public bool IsPickingColor { get; set; }
    public string CurrentTool { get; set; } = "";
    public ReplaceState ReplaceMode { get; set; }
    public bool IsReplacing => ReplaceMode != ReplaceState.None;
    public float TweenSpeed { get; set; } = GlobalSettings.TweenSlow;
    public int LastFrameRate { get; set; } = TARGET_STANDARD_FRAME_RATE;
    public float KeyboardHeightPercent => _keyboardHeightPercent;

    public int JigElementLayerMaskIndex => _jigElementLayerMaskIndex;
    public int JigElementLayerMask => 1 << _jigElementLayerMaskIndex;
    public int LayerMask => JigElementLayerMask;

    public override void Awake()
    {
        base.Awake();
        if (_mainCamera != null)
        {
            _defaultCameraBackgroundColor = _mainCamera.backgroundColor;
        }
    }

    // The app-version check starts with the app: its name, platform and version, as the server knows them.
    private void Start()
    {
        AppVersionCheckManager.Instance.Init(AppName, Application.platform switch
        {
            RuntimePlatform.IPhonePlayer => "ios",
            RuntimePlatform.Android => "android",
            RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => "osx",
            RuntimePlatform.VisionOS => "visionos",
            _ => "win",
        }, Application.version);
    }

    // Desktop off mobile; on mobile, the screen's aspect tells an iPad, an iPhone and a notched iPhone apart.
    private static DeviceCategory DeviceOfScreen()
    {
        if (!Application.isMobilePlatform)
        {
            return DeviceCategory.Desktop;
        }

        float aspect = (float)Mathf.Max(Screen.width, Screen.height) / Mathf.Max(1, Mathf.Min(Screen.width, Screen.height));
        if (aspect >= 2f)
        {
            return DeviceCategory.IphoneX;
        }

        return aspect >= 1.5f ? DeviceCategory.Iphone : DeviceCategory.Ipad;
    }

    public void StopPickingColor()
    {
        IsPickingColor = false;
    }

    public void StartReplacing()
    {
        ReplaceMode = ReplaceState.Pending;
    }

    public void ConfirmReplacing()
    {
        ReplaceMode = ReplaceState.Replacing;
    }

    public void StopReplacing()
    {
        ReplaceMode = ReplaceState.None;
    }

    public void SetCameraBackgroundColor(Color color)
    {
        _mainCamera.backgroundColor = color;
    }

    public void ResetCameraBackgroundColor()
    {
        _mainCamera.backgroundColor = _defaultCameraBackgroundColor;
    }

    // Asks the store for a review at most once a run; false when it was not asked.
    private static bool _reviewRequested;

    public static bool RequestReview()
    {
        if (_reviewRequested || !Application.isMobilePlatform)
        {
            return false;
        }

        _reviewRequested = true;
        Debug.Log("Review requested");
        return true;
    }

    public static ModelLoader ModelLoader { get; } = new ModelLoader();

    [SerializeField] private bl_CameraOrbit _cameraOrbit;
    [SerializeField] private bl_CameraOrbit _modelThumbnailCamera;
    [SerializeField] private ThumbnailCameraController _thumbnailCamera;
    [SerializeField] private ScreenshotCameraController _screenshotCamera;
    [SerializeField] private SnapController _snapController;

    public bl_CameraOrbit CameraOrbit => _cameraOrbit;
    public bl_CameraOrbit ModelThumbnailCamera => _modelThumbnailCamera;
    public ThumbnailCameraController ThumbnailCamera => _thumbnailCamera;
    public SnapController SnapController => _snapController;
    public ReplaceObjectHandler ReplaceObjectHandler { get; } = new ReplaceObjectHandler();

    public void ToggleSnapping(bool isOn, SnapController.SnapMode mode)
    {
        _snapController.ToggleSnapping(isOn, mode);
    }

    public void StopSnapping()
    {
        _snapController.StopSnapping();
    }

    // Loads a jig from the server: its metadata, then its data, then its scene. openUIPanels asks for the viewer
    // (view links and view-only tiles pass true); a jig the user may not edit opens in the viewer anyway.
    public void TryLoadJig(string jigId, int videoResolution = 0, bool isUnlisted = false, bool openUIPanels = false,
        string trackOrigin = null, string usecase = null, Action onComplete = null)
    {
        EventManager.TriggerEvent(Events.JigBeganLoading, this, jigId);
        ServerManager.Instance.GetJigMetaData(jigId, metaData =>
        {
            if (metaData == null)
            {
                // A password-protected jig (its partial metadata, open to anyone, says so) asks for its password, then
                // loads with the token the right one gives.
                ServerManager.Instance.GetJigMetaDataPartial(jigId, partial =>
                {
                    if (partial?.ProjectVisibility == "link-password")
                        UIController.Instance.MainCanvasController.PasswordPromptPopupController.Show(partial.OwnerTenantID, jigId, entered =>
                        {
                            if (entered) TryLoadJig(jigId, videoResolution, isUnlisted, openUIPanels, trackOrigin, usecase, onComplete);
                        });
                    else
                        EventManager.TriggerEvent(Events.DownloadingJigFailed, this, jigId);
                });
                return;
            }

            ViewOnly = !metaData.UserCanEdit() || openUIPanels;
            OpenWorkshopOnJigLoaded = !ViewOnly;
            DataManager.Instance.JigData.JigMetaData = metaData;
            if (isUnlisted)
            {
                FileIOCore.LoadJigFromBackup(jigId, () => OnJigDataLoaded(trackOrigin, onComplete));
                return;
            }
            ServerManager.Instance.GetJigData(jigId, jigData =>
            {
                if (jigData == null)
                {
                    EventManager.TriggerEvent(Events.DownloadingJigFailed, this, jigId);
                    return;
                }

                jigData.JigMetaData = metaData;
                DataManager.Instance.JigData = jigData;
                OnJigDataLoaded(trackOrigin, onComplete);
            });
        });
    }

    private void OnJigDataLoaded(string trackOrigin, Action onComplete)
    {
        IsJigLoaded = true;
        IsJigSaved = true;
        HasEnteredJig = true;
        CurrentView = ViewOnly ? AppView.View : AppView.Edit;
        EventManager.TriggerEvent(ViewOnly ? Events.JigLoaded : Events.EnteringWorkspace, this, trackOrigin);
        if (!ViewOnly)
        {
            EventManager.TriggerEvent(Events.JigLoaded, this, trackOrigin);
        }
        else
        {
            // A jig opened for viewing goes straight to the viewer at its first step (flat on a desktop, AR on a device).
            StageManager.Instance.SetCurrentStage(0, tween: false);
            ARManager.Instance.ViewInAR(trackOrigin);
        }

        onComplete?.Invoke();
    }

    // The server makes the jig; once it answers (NewJigCreated) the jig is open for editing and the home panel
    // opens the workspace.
    public void CreateJig(string origin, string campaign)
    {
        ServerManager.Instance.CreateNewJig(origin, campaign);
    }

    private void OnEnable() => EventManager.StartListening(Events.NewJigCreated, OnNewJigCreated);

    private void OnDisable() => EventManager.StopListening(Events.NewJigCreated, OnNewJigCreated);

    private void OnNewJigCreated(object target, object data)
    {
        ViewOnly = false;
        IsJigLoaded = true;
        IsJigSaved = true;
        HasEnteredJig = true;
        CurrentView = AppView.Edit;
    }

    public void UnloadJig()
    {
        if (!IsJigLoaded)
        {
            return;
        }

        EventManager.TriggerEvent(Events.UnloadingJig, this);
        CompleteAllTweens();
        DataManager.Instance.JigData = new JigData();
        IsJigLoaded = false;
        IsViewingExampleJig = false;
        StopReplacing();
        IsParenting = false;
        CurrentTool = "";
    }

    // Leaves the jig for the home screen without saving: the legacy bar's "Don't save" says so with discardChanges.
    public void ExitWorkspace(Action onExited = null, bool discardChanges = false)
    {
        EventManager.TriggerEvent(Events.ExitingWorkSpace, this);
        UIController.Instance.HideWorkspaceUI();
        if (IsJigLoadedForEditing)
        {
            ServerManager.Instance.ReleaseMUELock(DataManager.JigMetaData.Id);
        }

        UnloadJig();
        // The home screen comes back; showing it sets the home view and tells the app it is entered.
        UIController.Instance.MainCanvasController.HomePanelController.Show();
        onExited?.Invoke();
    }

    public void SaveAndQuit()
    {
        if (!IsJigLoadedForEditing)
        {
            ExitWorkspace();
            return;
        }

        SaveJig(saved =>
        {
            if (saved)
            {
                ExitWorkspace();
            }
        });
    }

    public void SaveJig(Action<bool> callback = null, bool quiet = false, bool movoQuiet = true)
    {
        StartCoroutine(ServerManager.Instance.SaveJig(false, "", saved =>
        {
            if (saved)
            {
                IsJigSaved = true;
                EventManager.TriggerEvent(Events.JigSaved, this);
            }

            callback?.Invoke(saved);
        }, quiet, movoQuiet));
    }

    // Asks whether to move the jig to the app's format version when it was made in an older one.
    public void CheckBeforeUpdatingFormatVersion(Action<bool> onChecked)
    {
        var jigData = DataManager.Instance.JigData;
        onChecked(jigData.FormatVersion < JigData.CurrentFormatVersion);
    }

    public void SaveCopyOfJig(JigMetaData jigMetaData, string origin, bool openCopy = false,
        Action<object, string> onSuccess = null, Action onError = null, bool returnHome = false)
    {
        string jigId = jigMetaData.Id;
        void OnCopied(CopyJigMetaDataResponse response, string error)
        {
            if (response == null)
            {
                onError?.Invoke();
                return;
            }

            JigAnalytics.LogJigCopied(jigId, origin);
            onSuccess?.Invoke(response, error);
            if (openCopy)
            {
                TryLoadJig(response.Id);
            }
            else if (returnHome)
            {
                ExitWorkspace();
            }
        }

        // The open jig with changes not saved (a save refused) is copied as it is open (saved as a new jig, the one then open), not as the server holds it.
        if (IsJigLoaded && jigId == DataManager.JigMetaData.Id && !IsJigSaved)
        {
            StartCoroutine(ServerManager.Instance.SaveJig(true, jigMetaData.ProjectName + " (copy)",
                saved => OnCopied(saved ? new CopyJigMetaDataResponse { Id = DataManager.JigMetaData.Id, OriginalId = jigId } : null, null)));
            return;
        }

        ServerManager.Instance.SaveCopyOfJig(jigId, jigMetaData.ProjectName + " (copy)", OnCopied);
    }

    // Shares the jig's link through the system's share sheet (printed here), then calls back.
    public void ShareJig(JigMetaData jigMetaData, string origin, bool includePassword = false, string shareText = "", Action onSuccessCallback = null)
    {
        var link = jigMetaData.DeeplinkURL + shareText;
        Debug.Log("Share: " + link);
        GUIUtility.systemCopyBuffer = link;
        JigAnalytics.LogJigShared(jigMetaData.Id, origin);
        onSuccessCallback?.Invoke();
    }

    public void ShareJigQRCode(Texture2D qrCode, JigMetaData jigMetaData, Action<string> onSuccessCallback = null, Action onErrorCallback = null)
    {
        SaveQRCodeFile(qrCode, jigMetaData, "share", onSuccessCallback, onErrorCallback);
    }

    public void CopyJigQRCode(Texture2D qrCode, JigMetaData jigMetaData, Action<string> onSuccessCallback = null, Action onErrorCallback = null)
    {
        SaveQRCodeFile(qrCode, jigMetaData, "copy", onSuccessCallback, onErrorCallback);
    }

    public void SaveJigQRCode(Texture2D qrCode, JigMetaData jigMetaData, Action<string> onSuccessCallback = null, Action onErrorCallback = null)
    {
        SaveQRCodeFile(qrCode, jigMetaData, "save", onSuccessCallback, onErrorCallback);
    }

    // Writes the QR code image into the app's folder and calls back with the activity done.
    private static void SaveQRCodeFile(Texture2D qrCode, JigMetaData jigMetaData, string activity, Action<string> onSuccess, Action onError)
    {
        if (qrCode == null || jigMetaData == null)
        {
            onError?.Invoke();
            return;
        }

        var path = System.IO.Path.Combine(Application.persistentDataPath, "QRCode_" + jigMetaData.Id + ".png");
        System.IO.File.WriteAllBytes(path, qrCode.EncodeToPNG());
        Debug.Log("QR code saved to " + path);
        onSuccess?.Invoke(activity);
    }

    public void UploadMovo(JigData jigData, bool hasJigBeenSavedOnce, bool quiet, Action<bool> callback)
    {
        var report = QuanoRen.Movo.MovoFilter.GenerateBlenderInputFilesReport(jigData);
        ServerManager.Instance.UploadMovoJig(report.JigId, JsonUtility.ToJson(report).ToBytes(), report.NumberSubObjectsBefore, report.NumberSubObjectsAfter, quiet, callback);
    }

    // Places the orbit camera so that the objects fill its view, with the margin around them.
    public void FitModelToCamera(bl_CameraOrbit cameraOrbit, List<GameObject> targets, bool animate, bool setAsDefault, float margin = 1f)
    {
        var bounds = new Bounds();
        var first = true;
        foreach (var target in targets)
        {
            foreach (var renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (first)
                {
                    bounds = renderer.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
        }

        cameraOrbit.SetTarget(bounds.center, bounds.extents.magnitude * margin / Mathf.Sin(cameraOrbit.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad), animate, setAsDefault);
    }

    public void FitJigToScreen()
    {
        FitModelToCamera(_cameraOrbit, new List<GameObject> { RootParent }, true, true);
    }

    public void OrbitAroundJig()
    {
        _cameraOrbit.AutoRotate = !_cameraOrbit.AutoRotate;
    }

    // Takes the screenshot camera's view of the jig onto the step tile's thumbnail at the end of the frame; the camera
    // puts itself away once done.
    public void ApplyScreenshot(GameObject target, Action onApplied = null)
    {
        _screenshotCamera.gameObject.SetActive(true);
        _screenshotCamera.ApplyScreenshot(target, onApplied);
    }

    public void CompleteAllTweens()
    {
        DOTween.CompleteAll();
    }

    public bool ElementsAreDoneTweening()
    {
        return DOTween.TotalPlayingTweens() == 0;
    }

    public void StartImportButtonClickedTimer()
    {
        ActivityTimerManager.StartTimer("ImportOwnModelButtonClicked");
    }

    public void DisplayCannotCreateJigsPopup()
    {
        AlertManager.ShowNativeAlert("Can't create Jigs", "Your role in this team does not allow creating Jigs.");
    }

    public void DisplayJigCapacityFeatureGate()
    {
        AlertManager.ShowNativeAlert("Jig limit reached", "Your plan's Jig limit has been reached. Delete a Jig or upgrade to create more.");
    }

    public static void ShowPostSaveHints()
    {
        if (HintManager.Instance)
        {
            HintManager.Instance.Show("ShareJig");
        }
    }
}
