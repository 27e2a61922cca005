using QuanoRen.Core;
using UnityEngine;

// The app's state: the device it runs on, the view mode and the objects the jig hangs from.
public class GameManager : JigSingleton<GameManager>
{
    [SerializeField] private Light _directionalLight;
    [SerializeField] private GameObject _rootParent;
    [SerializeField] private GameObject _centreLock;
    [SerializeField] private bool _isViewer;

    public DeviceCategory CurrentDevice { get; set; }
    public Light DirectionalLight => _directionalLight;
    public GameObject RootParent => _rootParent;
    public GameObject CentreLock => _centreLock;
    public bool IsViewer { get => _isViewer; set => _isViewer = value; }

    public override void Awake()
    {
        base.Awake();
        CurrentDevice = DeviceOfScreen();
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
}
