using System;
using QuanoRen.Core;
using UnityEngine;

// The app's state: the device it runs on, the view mode, the loaded jig and its flags, and the objects the jig hangs from.
// The members that reach the cluster's managers are in GameManager.Cluster.cs.
public partial class GameManager : JigSingleton<GameManager>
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
    [SerializeField] private string _appName = "QuanoRen";
    [SerializeField] private string _appShortName = "QuanoRen";
    [SerializeField] private int _jigElementLayerMaskIndex = 8;
    [SerializeField] private float _keyboardHeightPercent = 0.4f;
    [SerializeField] private GroundPlatform _groundPlatform;

    private Color _defaultCameraBackgroundColor;

    public DeviceCategory CurrentDevice { get; set; }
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
    public bool IsSnapping { get; protected set; }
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
        CurrentDevice = DeviceOfScreen();
        if (_mainCamera != null)
        {
            _defaultCameraBackgroundColor = _mainCamera.backgroundColor;
        }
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
}
