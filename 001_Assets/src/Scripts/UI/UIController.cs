/*
 * Acts as the singleton hub for the main uGUI canvas. It exposes the serialized panel references
 * and static helpers for safe-area insets, input-field focus and camera-zoom blocking. Each frame
 * Update watches screen size, device orientation, safe insets and the navigation bar edge, and
 * broadcasts DeviceOrientationChanged or, one frame later, ResolutionChanged through EventManager.
 * It also polls activity timers to decide when to offer the desktop-app popup. Version, update,
 * edit-conflict and multi-user-editing popups all reuse the UI Toolkit manager's shared PopupMedia
 * panel, and private bool flags that OnHide clears keep duplicates from opening.
 */
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
    using System.Collections;
    using System.Collections.Generic;
    using QuanoRen;
    using QuanoRen.Analytics;
    using QuanoRen.Core.Helpers;
    using QuanoRen.Core.UI;
    using QuanoRen.UIToolkit;

    using SA.Common.Models;

    using TMPro;

    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// UI Handler
    /// </summary>
    public class UIController : JigSingleton<UIController>
    {
        /// <summary>
        /// Layout mode returned by CurrentLayout; Awake replaces the inspector value with
        /// UILayout.Auto.
        /// </summary>
        [SerializeField]
        private UILayout _uiLayout;

        [SerializeField]
        private bool _useStyles;

        [SerializeField]
        private MainCanvasController _mainCanvasController;

        [SerializeField]
        private GameObject _popupPanel;

        [SerializeField]
        private GameObject _popupPanelV2;

        [SerializeField]
        private GameObject _spinPanel;

        [SerializeField]
        private TutoCanvasController _tutoCanvasController;

        [SerializeField]
        private DescriptionCanvasController _descriptionCanvasController;

        [SerializeField]
        private GameObject _touchPadArea;

        [SerializeField]
        private GameObject _fpsCounter;

        /// <summary>
        /// Last screen size seen by Update. Both start at 0, so the first frame with a nonzero
        /// screen size counts as a change: it computes ScreenBottom and schedules
        /// ResolutionChanged.
        /// </summary>
        private float _screenHeight;
        private float _screenWidth;

        /// <summary>
        /// Cached for IsPointerOverZoomBlockingUI so a PointerEventData is not allocated on every
        /// query. The data is rebuilt whenever EventSystem.current differs from the system it was
        /// created for.
        /// </summary>
        private EventSystem _zoomEventSystem;
        private PointerEventData _zoomPointerData;
        /// <summary>
        /// Reused raycast buffer; it is cleared right after each query so it stays empty between
        /// calls.
        /// </summary>
        private readonly List<RaycastResult> _zoomRaycastResults = new List<RaycastResult>();

        /// <summary>
        /// Last orientation that Update accepted. The default enum value is Unknown, so the first
        /// real reading counts as a change and fires DeviceOrientationChanged.
        /// </summary>
        protected DeviceOrientation _currentDeviceOrientation;

        /// <summary>
        /// Left inset, right inset and navigation bar right edge packed together, so one Vector3
        /// comparison detects a change in any of the three.
        /// </summary>
        private Vector3 _layoutEdges;

        /// <summary>
        /// Remembers the last landscape side: -1 for left, 1 for right. ShouldBeLandscapeLeft and
        /// ShouldBeLandscapeRight read it while the device orientation is ignored. It starts at -1,
        /// so left wins until a right reading arrives.
        /// </summary>
        private int _currentOrientation = -1;

        /// <summary>
        /// Padding in canvas units that GetScreenTopAndBottom adds before scaling to pixels.
        /// </summary>
        private readonly float _offset = 15f;

        /// <summary>
        /// Guards against stacking the expired popup and the update-required popup. The
        /// update-required flag is cleared from the popup's OnHide. The expired flag is private and
        /// nothing in this class resets it, so that popup is configured once per instance.
        /// </summary>
        private bool _appVersionExpiredPopupVisible;
        private bool _genericUpdateRequiredPopupVisible;

        // Getter
        public UILayout CurrentLayout => _uiLayout;

        public bool UseStyles => _useStyles;

        public GameObject MainCanvas => _mainCanvasController.gameObject;

        public MainCanvasController MainCanvasController => _mainCanvasController;

        public GameObject PopupPanel => _popupPanel;

        public GameObject PopupPanelV2 => _popupPanelV2;

        public GameObject SpinPanel => _spinPanel;

        public TutoCanvasController TutoController => _tutoCanvasController;

        public DescriptionCanvasController DescriptionCanvasController => _descriptionCanvasController;

        public GameObject TouchPadArea => _touchPadArea;

        public GameObject FPSCounter => _fpsCounter;

        /// <summary>
        /// Read through the singleton, so it needs a live UIController and main canvas.
        /// </summary>
        public static float CanvasScaleFactor => JigSingleton<UIController>.Instance.MainCanvasController.Canvas.scaleFactor;

        /// <summary>
        /// SafeInsets values are multiplied by the canvas width, so they are treated as fractions
        /// of that width. For example, 0.05 × 1000 gives an inset of 50 canvas units.
        /// </summary>
        public static float SafeInsetLeft => SafeInsets.Left * MainCanvasWidth;

        public static float SafeInsetRight => SafeInsets.Right * MainCanvasWidth;

        /// <summary>
        /// Stretches a rect from `left` units inside its left anchor to the right safe inset inside
        /// its right anchor, with zero vertical offsets. For example, left 80 and a right inset of
        /// 30 give offsetMin (80,0) and offsetMax (-30,0).
        /// </summary>
        public static void StretchRightOf(RectTransform rect, float left)
        {
            rect.offsetMin = new Vector2(left, 0);
            rect.offsetMax = new Vector2(-SafeInsetRight, 0);
        }

        /// <summary>
        /// Width in canvas units (the RectTransform rect), not in screen pixels.
        /// </summary>
        public static float MainCanvasWidth => ((RectTransform)JigSingleton<UIController>.Instance.MainCanvas.transform).rect.width;

        /// <summary>
        /// Returns 0 when the bar is missing, hidden or reports NaN. A NaN would make the Vector3
        /// inequality in Update true on every frame and refire the orientation event endlessly.
        /// </summary>
        private float NavigationBarRightEdge {
            get {
                var navBar = MainCanvasController.NavigationBar;
                if (navBar == null || !navBar.IsShown || float.IsNaN(navBar.RightEdge))
                {
                    return 0;
                }
                return navBar.RightEdge;
            }
        }

        /// <summary>
        /// Pixel position below the stage instruction panel. It is recomputed only when Update sees
        /// the screen size change.
        /// </summary>
        public float ScreenBottom { get; private set; }

        public Sprite DefaultJigLogo => _defaultJigLogo;

        public Sprite DefaultProJigLogo => _defaultProJigLogo;

        /// <summary>
        /// Session flag that, together with the DownloadDesktopPopupSeen PlayerPrefs key,
        /// suppresses the desktop popup. This class only reads it.
        /// </summary>
        public bool WasDesktopPopupDisplayed
        {
            get => _wasDesktopPopupDisplayed;
            set => _wasDesktopPopupDisplayed = value;
        }

        public static HomePanelController HomePanelController => JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController;

        public bool IsShowingConflictPopup => _isShowingConflictPopup;

        public bool IsShowingMUEPopup => _isShowingMUEPopup;

        /// <summary>
        /// True when a uGUI object holding a TMP_InputField or legacy InputField is selected, or
        /// when the UI Toolkit focus sits on a TextField or inside one. It reads
        /// EventSystem.current without a null check.
        /// </summary>
        public static bool IsFocusingInputfield
        {
            get
            {
                GameObject currentSelected = EventSystem.current.currentSelectedGameObject;

                if (currentSelected != null)
                {
                    TMP_InputField inputFieldTMP;
                    InputField inputField;

                    // The TMP component is tested first and the legacy one only if that fails; the
                    // out values are not used beyond the test.
                    if (currentSelected.TryGetComponent<TMP_InputField>(out inputFieldTMP) ||
                        currentSelected.TryGetComponent<InputField>(out inputField))
                    {
                        return true;
                    }
                }

                if (JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance != null)
                {
                    var currentUITKFocused = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.FocusedElement;
                    // The ancestor check covers focus landing on an inner element of a TextField
                    // rather than on the field itself.
                    if (currentUITKFocused != null && (currentUITKFocused is UnityEngine.UIElements.TextField || currentUITKFocused.GetFirstAncestorOfType<UnityEngine.UIElements.TextField>() != null))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public static bool IsPopupVisible
        {
            get
            {
                // Without a UI Toolkit manager no popup can be showing, so input and zoom are not
                // blocked for that reason.
                if (JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance == null)
                {
                    return false;
                }

                return JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.IsPopupVisible;
            }
        }

        /// <summary>
        /// Combines the two checks: typing into a field or any visible UI Toolkit popup blocks
        /// input.
        /// </summary>
        public static bool ShouldBlockInput => IsFocusingInputfield || IsPopupVisible;

        /// <summary>
        /// A visible popup always blocks zoom. Otherwise the mouse position is hit-tested, and the
        /// Vector3 is narrowed to Vector2 so its z is dropped. With no controller instance, zoom is
        /// allowed.
        /// </summary>
        public static bool ShouldBlockCameraZoom
        {
            get
            {
                if (IsPopupVisible)
                {
                    return true;
                }

                UIController controllerInstance = JigSingleton<UIController>.Instance;
                return controllerInstance != null && controllerInstance.IsPointerOverZoomBlockingUI(Input.mousePosition);
            }
        }

        /// <summary>
        /// Checks run in order. During a tutorial the result is always false. UI Toolkit content
        /// under the pointer returns true. Otherwise only the topmost uGUI raycast hit is checked:
        /// nothing hit, or the touch pad area, returns false, and any other hit returns true only
        /// if it or an ancestor has an active, enabled InterfaceElement.
        /// </summary>
        private bool IsPointerOverZoomBlockingUI(Vector2 screenPosition)
        {
            if (_tutoCanvasController != null && _tutoCanvasController.IsTutorial)
            {
                return false;
            }

            QuanoRen.UIToolkit.UIManager uiManager = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance;
            if (uiManager != null && uiManager.IsPointerOverContent(screenPosition))
            {
                return true;
            }

            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                return false;
            }

            // PointerEventData is bound to the EventSystem passed to its constructor, so a changed
            // current system needs fresh data.
            if (_zoomPointerData == null || _zoomEventSystem != eventSystem)
            {
                _zoomEventSystem = eventSystem;
                _zoomPointerData = new PointerEventData(eventSystem);
            }

            // Reset clears the used state left over from the previous query before the data is
            // reused.
            _zoomPointerData.Reset();
            _zoomPointerData.position = screenPosition;
            eventSystem.RaycastAll(_zoomPointerData, _zoomRaycastResults);
            // RaycastAll sorts its results, so index 0 is the frontmost hit; all other hits are
            // ignored.
            GameObject hitObject = _zoomRaycastResults.Count > 0 ? _zoomRaycastResults[0].gameObject : null;
            _zoomRaycastResults.Clear();

            // The touch pad area is a raycast target, but zoom gestures must pass through it.
            if (hitObject == null || hitObject == _touchPadArea)
            {
                return false;
            }

            // Walks the parent chain up to the root. For example, a hit on a label inside a button
            // inside a panel carrying an active InterfaceElement blocks zoom. A disabled
            // InterfaceElement does not block.
            for (Transform currentTransform = hitObject.transform; currentTransform != null; currentTransform = currentTransform.parent)
            {
                InterfaceElement interfaceElement;
                if (currentTransform.TryGetComponent<InterfaceElement>(out interfaceElement) && interfaceElement.isActiveAndEnabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calls the base singleton Awake first, then forces every CanvasScaler found to Expand
        /// match mode. In that mode the canvas grows horizontally or vertically so it is never
        /// smaller than the reference resolution.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            _uiLayout = UILayout.Auto;

            List<CanvasScaler> allCanvasScalers = JigUtilities.FindObjectsOfTypeAll<CanvasScaler>(true);
            // Guards against a null or empty result before the loop; null entries are skipped
            // inside it.
            if (allCanvasScalers != null && allCanvasScalers.Count > 0)
            {
                for (int i = 0; i < allCanvasScalers.Count; i++)
                {
                    if (allCanvasScalers[i] != null)
                    {
                        allCanvasScalers[i].screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                    }
                }
            }
        }

        /// <summary>
        /// A missing "fpsEnabled" key reads as 0, which keeps the FPS counter hidden. The saved
        /// "style1" style is applied if it deserializes, otherwise the default style is.
        /// </summary>
        private void Start()
        {
            FPSCounter.SetActive(PlayerPrefs.GetInt("fpsEnabled") > 0);

            var style = JigUIStyle.Deserialize("style1");
            if (style != null)
            {
                style.Apply();
            }
            else
            {
                JigUIStyle.Default.Apply();
            }

            // Initial broadcast so listeners lay out for the current side before Update sees any
            // orientation change.
            EventManager.TriggerEvent(Events.DeviceOrientationChanged, ShouldBeLandscapeLeft(), null);

            if (JigSingleton<GameManager>.Instance.IsDesktop)
            {
                MainCanvasController.ShowOnboardingPanel();
            }
        }

        private void Update()
        {
            // Integer screen sizes compared to the stored floats; any resize, including the first
            // nonzero size, takes this branch.
            if (Screen.height != _screenHeight || Screen.width != _screenWidth)
            {
                // Recomputed before the new size is stored, using this frame's canvas values.
                GetScreenTopAndBottom();

                _screenHeight = Screen.height;
                _screenWidth = Screen.width;

                // ResolutionChanged is deferred to the end of the frame, so listeners are notified
                // after this frame has rendered at the new size. Several resizes in a row each
                // start their own coroutine.
                StartCoroutine(WaitAndTriggerResolutionChanged());
            }


            // Ignored orientations are not stored. Returning from one to the previous landscape
            // side therefore produces no event, while returning to a different side does.
            if (Input.deviceOrientation != _currentDeviceOrientation && !Orientations.IgnoredOrientations())
            {
                _currentDeviceOrientation = Input.deviceOrientation;
                EventManager.TriggerEvent(Events.DeviceOrientationChanged, ShouldBeLandscapeLeft(), null);
            }

            // Safe insets and the navigation bar edge can change without any orientation change
            // being reported. The same orientation event is reused to relayout for them.
            Vector3 newLayoutEdges = new Vector3(SafeInsets.Left, SafeInsets.Right, NavigationBarRightEdge);
            if (newLayoutEdges != _layoutEdges)
            {
                // Forces cutout/navigation bar layout updates mid-transition.
                _layoutEdges = newLayoutEdges;
                EventManager.TriggerEvent(Events.DeviceOrientationChanged, ShouldBeLandscapeLeft(), null);
            }

            // Runs every frame, but returns at once on desktop devices.
            GetDesktopAppPopupUpdate();
        }

        private IEnumerator WaitAndTriggerResolutionChanged()
        {
            yield return new WaitForEndOfFrame();

            EventManager.TriggerEvent(Events.ResolutionChanged, null, null);
        }

        /// <summary>
        /// True when the device reports LandscapeLeft, or when the current orientation is ignored
        /// and the remembered side is left (-1). Because &amp;&amp; binds tighter than ||, the
        /// ignored test only pairs with the remembered side. A false result leaves the remembered
        /// side unchanged.
        /// </summary>
        public static bool ShouldBeLandscapeLeft()
        {
            if (Input.deviceOrientation == DeviceOrientation.LandscapeLeft ||
                Orientations.IgnoredOrientations() && JigSingleton<UIController>.Instance._currentOrientation == -1)
            {
                JigSingleton<UIController>.Instance._currentOrientation = -1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of ShouldBeLandscapeLeft for the right side, remembered as 1. After a
        /// LandscapeRight reading and then an ignored orientation, this returns true while the left
        /// check returns false.
        /// </summary>
        public static bool ShouldBeLandscapeRight()
        {
            if (Input.deviceOrientation == DeviceOrientation.LandscapeRight ||
                Orientations.IgnoredOrientations() && JigSingleton<UIController>.Instance._currentOrientation == 1)
            {
                JigSingleton<UIController>.Instance._currentOrientation = 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs a GetComponent lookup on every call and returns the canvas's local scale, not its
        /// scale factor.
        /// </summary>
        public Vector3 GetMainCanvasScale()
        {
            return MainCanvas.GetComponent<RectTransform>().localScale;
        }

        /// <summary>
        /// Only the bottom is computed. Panel height plus anchored y plus the 15-unit offset, times
        /// the canvas scale factor, gives pixels. For example, (120 + 40 + 15) × 2 = 350.
        /// </summary>
        private void GetScreenTopAndBottom()
        {
            ScreenBottom = (MainCanvasController.StageInstructionPanelController.DeltaSizeRect.rect.height +
                            MainCanvasController.StageInstructionPanelController.Rect.anchoredPosition.y + _offset) *
                           CanvasScaleFactor;
        }

        /// <summary>
        /// Forwards tenant-specific setup to the hero, home and settings panels; OnTenantDataRead
        /// calls it.
        /// </summary>
        public void SetUIForTenant()
        {
            MainCanvasController.HeroPanelController.SetUIForTenant();
            MainCanvasController.HomePanelController.SetUIForTenant();
            MainCanvasController.JigSettings.SetUIForTenant();
        }

        /// <summary>
        /// The event arguments are ignored; a fixed connection error is always shown on the signup
        /// panel.
        /// </summary>
        private void OnCannotConnect(object target, object data)
        {
            MainCanvasController.SignupPanelController.ShowMessage(SignupPanelController.SignupMessageType.error, "Couldn't connect to QuanoRen servers. Check your internet connection and try again.");
        }

        /// <summary>
        /// Converts the version's support-end time to local time and formats it with the current
        /// culture's day and month names. A null support end formats the default DateTime. The
        /// result is inserted into the version's reminder text with SafeStringFormat. "Not right
        /// now" hides the popup, and the primary button opens the desktop download link or the
        /// mobile store link depending on IsDesktop.
        /// </summary>
        public void ShowAppVersionExpiringPopup(AppVersion appVer)
        {
            string localizedSupportEnd = appVer.GetSupportEnd().GetValueOrDefault().ToLocalTime().ToString("dddd, dd MMMM yyyy HH:mm:ss");

            JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.ShowPopup(
                "Version expiring soon",
                SA_Extensions_String.SafeStringFormat(appVer.UpgradeReminderMessage, localizedSupportEnd),
                PopupType.None,
                true,
                PopupButton.Secondary("Not right now", () => JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.HidePopup(false)),
                PopupButton.Primary(JigSingleton<GameManager>.Instance.IsDesktop ? "Update now" : "Open App Store", () =>
                {
                    if(JigSingleton<GameManager>.Instance.IsDesktop){
                        OpenUrlWrapper.OpenUrl("https://link.example/e/download-desktop");
                    }else{
                        OpenUrlWrapper.OpenUrl("https://apps.apple.com/us/app/quanoren/idAPP_STORE_ID");
                    }
                }));
        }

        /// <summary>
        /// The flag is set before the popup is configured, so repeated expiry events are ignored.
        /// DefaultHideOnButtonClick and the false passed to the button are both set to false, so
        /// pressing the update button opens the link while the popup stays up.
        /// </summary>
        public void ShowAppVersionExpiredPopup()
        {
            if (_appVersionExpiredPopupVisible)
            {
                return;
            }

            string action = JigSingleton<GameManager>.Instance.IsDesktop ? " our website" : "the App Store";

            _appVersionExpiredPopupVisible = true;

            QuanoRen.UIToolkit.PopupMediaPanel popup = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.PopupMedia;
            popup.Configure("Version unsupported", "This version of QuanoRen is no longer supported.\n\nTo continue, please download the latest version from " + action + ".", PopupType.None, false, "Don't show this again", false);
            popup.DefaultHideOnButtonClick = false;

            popup.Show(
                PopupButton.Primary(JigSingleton<GameManager>.Instance.IsDesktop ? "Update now" : "Open App Store", () =>
                {
                    if (JigSingleton<GameManager>.Instance.IsDesktop)
                    {
                        OpenUrlWrapper.OpenUrl("https://link.example/e/download-desktop");
                    }
                    else
                    {
                        OpenUrlWrapper.OpenUrl("https://apps.apple.com/us/app/quanoren/idAPP_STORE_ID");
                    }
                }, false));
        }

        /// <summary>
        /// Dismissable notice that a newer version exists. The buttons behave as in the expiring
        /// popup, but no date or server message is used.
        /// </summary>
        public void ShowAppVersionGetLatestPopup()
        {
            JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.ShowPopup(
                "New update available",
                "There is an update available for QuanoRen.\n\nDo you want to get it now?",
                PopupType.None,
                true,
                PopupButton.Secondary("Not right now", () => JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.HidePopup(false)),
                PopupButton.Primary(JigSingleton<GameManager>.Instance.IsDesktop ? "Update now" : "Open App Store", () =>
                {
                    if(JigSingleton<GameManager>.Instance.IsDesktop){
                        OpenUrlWrapper.OpenUrl("https://link.example/e/download-desktop");
                    }else{
                        OpenUrlWrapper.OpenUrl("https://apps.apple.com/us/app/quanoren/idAPP_STORE_ID");
                    }
                }));
        }

        /// <summary>
        /// If an update-required popup is already open, it is hidden first so the shared PopupMedia
        /// panel is reconfigured with the new message.
        /// </summary>
        public void ShowUpdateRequiredPopup(string message)
        {
            if (_genericUpdateRequiredPopupVisible)
            {
                // We already have an active popup, hide it before opening a new one
                JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.HidePopup(false);
            }

            _genericUpdateRequiredPopupVisible = true;

            QuanoRen.UIToolkit.PopupMediaPanel popup = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.PopupMedia;
            popup.Configure("Update required", message, PopupType.None, false, "Don't show this again", true);
            // Clears the flag whenever the shared panel hides, however it was closed.
            popup.OnHide += () => { _genericUpdateRequiredPopupVisible = false; };

            popup.Show(
                PopupButton.Cancel(),
                PopupButton.Primary("Update now", () =>
                {
                    if (JigSingleton<GameManager>.Instance.IsDesktop)
                    {
                        OpenUrlWrapper.OpenUrl("https://link.example/e/download-desktop");
                    }
                    else
                    {
                        OpenUrlWrapper.OpenUrl("https://apps.apple.com/us/app/quanoren/idAPP_STORE_ID");
                    }
                }));
        }

        /// <summary>
        /// Acts only when the event payload is an IsAppVersionSupportedResponse; any other payload
        /// is ignored.
        /// </summary>
        private void OnAppVersionExpiringSoon(object sender, object data)
        {
            if (data is IsAppVersionSupportedResponse appVersion)
            {
                ShowAppVersionExpiringPopup(appVersion.Version);
            }
        }

        private void OnAppVersionExpired(object sender, object data)
        {
            ShowAppVersionExpiredPopup();
        }

        private void OnAppVersionGetLatest(object sender, object data)
        {
            ShowAppVersionGetLatestPopup();
        }

        /// <summary>
        /// Showing only brings back the navigation bar. Hiding also closes notifications, the model
        /// store and settings without transition before hiding the bar. Both directions then toggle
        /// the same workspace widgets and the ground platform.
        /// </summary>
        public void SetWorkspaceVisibility(bool isVisible)
        {
            if (isVisible)
            {
                MainCanvasController.NavigationBar.Show();
            }
            else
            {
                MainCanvasController.NotificationPanelController.Hide(0, false);
                MainCanvasController.ModelStorePanelController.Hide();
                MainCanvasController.JigSettings.HideWithoutTransition();
                MainCanvasController.NavigationBar.Hide();
            }

            MainCanvasController.WorkspaceController.SetAdvancedToolPanelVisibility(isVisible, false);
            MainCanvasController.WorkspaceController.SetElementTreePanelVisibility(isVisible, false, false);
            MainCanvasController.WorkspaceController.SetShareButtonActive(isVisible);
            MainCanvasController.WorkspaceController.SetPerformanceButtonIndicatorActive(isVisible);
            MainCanvasController.WorkspaceController.SetDisplayAdvancedToolsButtonActive(isVisible);
            MainCanvasController.AdvicePanelController.gameObject.SetActive(isVisible);

            // The stage instruction panel stays hidden during a tutorial even when the workspace
            // is shown.
            MainCanvasController.StageInstructionPanelController.gameObject.SetActive(TutoController.IsTutorial ? false : isVisible);
            MainCanvasController.StageRibbonPanelController.gameObject.SetActive(isVisible);

            JigSingleton<GameManager>.Instance.GroundPlatform.SetVisibility(isVisible);
        }

        /// <summary>
        /// Navigation selections are cleared before the bar hides, so nothing stays selected when
        /// the bar returns.
        /// </summary>
        public void HideWorkspaceUI()
        {
            MainCanvasController.NavigationBar.UnselectAll();
            MainCanvasController.JigSettings.Hide();
            MainCanvasController.ModelStorePanelController.Hide();
            MainCanvasController.ThumbnailOverlayController.Hide();
            MainCanvasController.NavigationBar.HideWithoutTransition();
            MainCanvasController.WorkspaceController.SetShareButtonActive(false);
            MainCanvasController.WorkspaceController.SetPerformanceButtonIndicatorActive(false);
            MainCanvasController.WorkspaceController.SetDisplayAdvancedToolsButtonActive(false);
            MainCanvasController.WorkspaceController.SetAdvancedToolPanelVisibility(false, false);
            MainCanvasController.WorkspaceController.SetElementTreePanelVisibility(false, false, false);

            // The sharing panel is hidden only while it is active and enabled.
            if (MainCanvasController.SharingPanelController.isActiveAndEnabled)
            {
                MainCanvasController.SharingPanelController.Hide();
            }

            // Clears the instruction text so stale input does not reappear the next time the
            // workspace opens.
            MainCanvasController.StageInstructionPanelController.InputField.text = "";
        }

        /// <summary>
        /// Home returns to the Explore tab and the hero panel hides. With a jig loaded, AR mode
        /// exits through the AR back button and a non-AR view returns to the home panel if it isn't
        /// already visible. Finally every PopupPanelController under the main canvas is hidden.
        /// </summary>
        public void ResetUI()
        {
            MainCanvasController.HomePanelController.Reset();
            MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Explore);
            MainCanvasController.HeroPanelController.Hide(true);

            if (JigSingleton<GameManager>.Instance.JigLoaded())
            {
                if (JigSingleton<GameManager>.Instance.IsAR)
                {
                    // ViewOnly is set before OnBackButtonClicked runs, so that handler already
                    // sees the view-only state.
                    JigSingleton<GameManager>.Instance.ViewOnly = true;
                    MainCanvasController.ARUIPanelController.OnBackButtonClicked();
                }
                else if(!MainCanvasController.HomePanelController.IsVisible)
                {
                    MainCanvasController.ThumbnailOverlayController.Hide();
                    MainCanvasController.ReturnToHomePanel();
                }
            }

            // GetComponentsInChildren excludes inactive objects by default, so only popups that
            // are currently active are hidden.
            foreach (PopupPanelController popup in MainCanvasController.GetComponentsInChildren<PopupPanelController>())
            {
                popup.Hide();
            }
        }

        #region Desktop App Popup
        // -------- Get desktop app popups ---------
        [Header("Get Desktop App Popup")]
        [SerializeField]
        private GameObject _getDesktopPopupPrefab;

        /// <summary>
        /// Session flag behind WasDesktopPopupDisplayed; it starts false.
        /// </summary>
        [SerializeField]
        private bool _wasDesktopPopupDisplayed = false;

        /// <summary>
        /// Set when the conflict or multi-user popup opens and cleared by that popup's OnHide; the
        /// Show methods return early while a flag is set.
        /// </summary>
        private bool _isShowingConflictPopup;
        private bool _isShowingMUEPopup;

        /// <summary>
        /// Seconds the "EditingJig" timer must reach before the desktop popup is offered.
        /// </summary>
        [SerializeField]
        private float _secondsInWorkshopBeforeDisplay = 180.0f; // 3 minutes

        /// <summary>
        /// Seconds after the "ImportOwnModelButtonClicked" timer starts before the desktop popup is
        /// offered.
        /// </summary>
        [SerializeField]
        private float _secondsAfterImport3DClickedBeforeDisplay = 120.0f; // 2 minutes
        
        [SerializeField]
        private Sprite _defaultJigLogo;

        [SerializeField]
        private Sprite _defaultProJigLogo;

        /// <summary>
        /// forceShow bypasses every condition. Otherwise the popup needs all of the following: not
        /// shown this session and not marked seen in PlayerPrefs, no tutorial, not view-only, a jig
        /// entered that was not a tutorial jig, no loading indicators, and no record of the user
        /// opening the desktop app. Each call instantiates a new prefab copy under the main canvas.
        /// Nothing here sets the seen flag or key, so per-frame polling keeps calling this until
        /// one of them is set.
        /// </summary>
        public void ShowDesktopAppPopup(bool forceShow = false)
        {
            bool notAlreadyDisplayed = !WasDesktopPopupDisplayed &&
                                       PlayerPrefs.GetInt("DownloadDesktopPopupSeen", 0) == 0;

            bool shouldShowPopup = notAlreadyDisplayed &&
                                   !TutoController.IsTutorial &&
                                   !JigSingleton<GameManager>.Instance.ViewOnly &&
                                   JigSingleton<GameManager>.Instance.HasEnteredJig &&
                                   !JigSingleton<GameManager>.Instance.WasJigTutorial &&
                                   LoadingIndicatorCanvasController.GetLoadingIndicatorCount() == 0;

            // A missing profile or attribute counts as never opened on desktop, which allows the
            // popup.
            bool isAUserSpecificationAllowingPopup = !(JigSingleton<AccountManager>.Instance.UserProfileAttributes?.HasOpenedAppOnDesktop ?? false);

            if ((shouldShowPopup && isAUserSpecificationAllowingPopup) || forceShow)
            {
                GameObject popupInstance = Instantiate(_getDesktopPopupPrefab, MainCanvas.transform);
                DownloadDesktopPopupController downloadDesktopPopupController = popupInstance.GetComponent<DownloadDesktopPopupController>();
                downloadDesktopPopupController.Show(forceShow);
            }
        }

        /// <summary>
        /// Two triggers are checked in order. The editing timer reaching its threshold requests the
        /// popup without stopping that timer. The import timer reaching its threshold is stopped
        /// and removed first, so it fires only once. For example, 130 s after an import click the
        /// timer is removed and the popup is requested, even if ShowDesktopAppPopup then declines.
        /// </summary>
        private void GetDesktopAppPopupUpdate()
        {
            if(JigSingleton<GameManager>.Instance.CurrentDevice==DeviceCategory.Desktop){
                return;
            }

            bool notAlreadyDisplayed = !WasDesktopPopupDisplayed &&
                                       PlayerPrefs.GetInt("DownloadDesktopPopupSeen", 0) == 0;

            if (notAlreadyDisplayed)
            {
                if (ActivityTimerManager.Instance.Timers.ContainsKey("EditingJig"))
                {
                    if (ActivityTimerManager.Instance.Timers["EditingJig"].TotalEllapsedTime.TotalSeconds >= _secondsInWorkshopBeforeDisplay)
                    {
                        ShowDesktopAppPopup();
                        return;
                    }
                }

                if (ActivityTimerManager.Instance.Timers.ContainsKey("ImportOwnModelButtonClicked"))
                {
                    if (ActivityTimerManager.Instance.Timers["ImportOwnModelButtonClicked"].TotalEllapsedTime.TotalSeconds >=
                        _secondsAfterImport3DClickedBeforeDisplay)
                    {
                        ActivityTimerManager.StopTimer("ImportOwnModelButtonClicked");
                        ActivityTimerManager.RemoveTimer("ImportOwnModelButtonClicked");
                        ShowDesktopAppPopup();
                        return;
                    }
                }
            }
        }
        #endregion

        #region SUP & MUE: Supervision
        /// <summary>
        /// Refuses outside a loaded jig and ignores calls while a conflict popup is open. There are
        /// three layouts: locked by someone gives save a copy or leave without saving; view mode
        /// gives a single acknowledge button; otherwise it offers save a copy or load the latest
        /// version. All buttons are built up front and only some are shown. The analytics event is
        /// logged each time the popup is shown.
        /// </summary>
        public void ShowConflictPopup(JigMetaData newJigMetaData, bool wasInactive = false)
        {
            if (!JigSingleton<GameManager>.Instance.IsJigLoaded)
            {
                Debug.LogError("Tried to show SUP conflict popup outside of the workshop/viewer.");
                return;
            }

            // Avoid showing multiple popups at the same time
            if (IsShowingConflictPopup)
            {
                return;
            }

            bool isLockedBySomeone = newJigMetaData.UserActivity.IsLockedBySomeone();

            string title = "";
            string description = "";

            if (isLockedBySomeone)
            {
                title = "Someone is editing this Jig";
                string nameOfLockOwner = newJigMetaData.UserActivity.GetNameOfLockOwner();
                description = "<b>" + nameOfLockOwner + "</b> started working on this Jig while you were inactive.\n" +
                              "Would you like to save a copy of your current version?";
            }
            else
            {
                bool isOnViewOnlyMode = JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View;
                // Inactivity or view mode gives the "modified" wording; otherwise the save itself
                // is described as having failed.
                title = wasInactive || isOnViewOnlyMode ? "This Jig has been modified" : "Your changes couldn't be saved";
                description = wasInactive || isOnViewOnlyMode ?
                    "Changes were made to this Jig on another device." :
                    "A more recent version of this Jig was saved from another device.";
                // For example, wasInactive true ends the text with "…or load the latest version to
                // continue."
                description += "\n\n" +
                               "Save your version as a copy to avoid losing your progress, or load the latest version" + (wasInactive ? " to continue." : " and try again.");
            }

            QuanoRen.UIToolkit.PopupMediaPanel popup = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.PopupMedia;
            popup.Configure(title, description, PopupType.Info, false, "Don't show this again", false);

            _isShowingConflictPopup = true;
            popup.OnHide += () => { _isShowingConflictPopup = false; };

            PopupButton saveCopyButton = PopupButton.Secondary("Save a copy", () =>
            {
                // Saves a copy from DataManager.JigMetaData, the locally held metadata, not from
                // newJigMetaData.
                JigSingleton<GameManager>.Instance.SaveCopyOfJig(DataManager.JigMetaData, "StaleUpdatePanel");
            });

            PopupButton loadLatestVersionButton = PopupButton.Primary("Load latest version", () =>
            {
                // Reloads by the id of the jig currently held in DataManager.
                JigSingleton<GameManager>.Instance.TryLoadJig(JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id, 0, false, false, "StaleUpdatePanel");
            });

            // The label is chosen from ViewOnly when the popup is built, not when the button is
            // pressed.
            PopupButton acknowledgeConflictPopupButton = PopupButton.Primary(JigSingleton<GameManager>.Instance.ViewOnly ? "Leave Jig" : "Back to workshop", () =>
            {
                MainCanvasController.ARUIPanelController.OnBackButtonClicked();
            });

            PopupButton leaveWithoutSavingButton = PopupButton.Primary("Leave without saving", () =>
            {
                JigSingleton<GameManager>.Instance.ExitWorkspace();
            });

            if (isLockedBySomeone)
            {
                popup.Show(saveCopyButton, leaveWithoutSavingButton);
            }
            else
            {
                bool isOnViewOnlyMode = JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View;
                if (isOnViewOnlyMode)
                {
                    popup.Show(acknowledgeConflictPopupButton);
                }
                else
                {
                    popup.Show(saveCopyButton, loadLatestVersionButton);
                }
            }

            JigAnalytics.LogSUPPopupShown();
        }

        /// <summary>
        /// Ignored while a multi-user popup is open. Null metadata shows a native error alert
        /// instead of the popup.
        /// </summary>
        public void ShowMultiUserEditingPopup(JigMetaData jigMetaData)
        {
            if (IsShowingMUEPopup)
            {
                return;
            }

            if (jigMetaData != null)
            {
                string nameOfLockOwner = jigMetaData.UserActivity.GetNameOfLockOwner();
                CreateMultiUserEditingPopup(nameOfLockOwner, jigMetaData);
            }
            else
            {
                AlertManager.ShowNativeAlert("Oops!", "Something went wrong. Please try again.\n" + Errors.GenericContactUsString());
            }
        }

        /// <summary>
        /// A null or empty owner name falls back to "Someone" in both the text and the notify call.
        /// The flag is cleared through OnHide. Buttons are shown with Notify first and Make a copy
        /// second, and the analytics event is logged after showing.
        /// </summary>
        private void CreateMultiUserEditingPopup(string nameOfLockOwner, JigMetaData jig)
        {
            if (nameOfLockOwner.IsNullOrEmpty())
            {
                nameOfLockOwner = "Someone";
            }

            QuanoRen.UIToolkit.PopupMediaPanel popup = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.PopupMedia;
            popup.Configure("Someone is editing this Jig", "<b>" + nameOfLockOwner + "</b> is currently editing this Jig.\n\n" +
                                  "You can make a new copy of this Jig or notify them by email.", PopupType.Info, false, "Don't show this again", true);
            
            _isShowingMUEPopup = true;
            popup.OnHide += () => { _isShowingMUEPopup = false; };

            PopupButton makeCopyButton = PopupButton.Secondary("Make a copy", () =>
            {
                // Whether a jig is loaded is read when the button is pressed and passed both as is
                // and negated.
                JigSingleton<GameManager>.Instance.SaveCopyOfJig(jig, "MultiUserEditingPanel", JigSingleton<GameManager>.Instance.IsJigLoaded, null, null, !JigSingleton<GameManager>.Instance.IsJigLoaded);
            });

            PopupButton notifyMUELockOwnerButton = PopupButton.Primary("Notify them", () =>
            {
                JigSingleton<ServerManager>.Instance.NotifyMUELockOwner(jig, nameOfLockOwner);
            });

            popup.Show(notifyMUELockOwnerButton, makeCopyButton);

            JigAnalytics.LogMUEPopupShown();
        }

        #endregion

        
        /// <summary>
        /// Delay before the book-a-demo popup appears; it is passed to the coroutine as float
        /// seconds.
        /// </summary>
        public int BookADemoDelaySeconds = 3;
        /// <summary>
        /// Handle to the pending delayed popup; keeping it lets a new request or
        /// StopShowBookADemoCoroutine cancel it.
        /// </summary>
        private Coroutine _bookADemoPopupCoroutine;

        /// <summary>
        /// Restarts the delay on every call, so only the latest request is shown. For example, a
        /// call with type A at 0 s and type B at 2 s shows only B, at 5 s with the default 3-second
        /// delay.
        /// </summary>
        public void ShowBookADemoPopup(BookADemoPopupController.PopupType popupType)
        {
            if (_bookADemoPopupCoroutine != null)
            {
                StopCoroutine(_bookADemoPopupCoroutine);
                _bookADemoPopupCoroutine = null;
            }
            _bookADemoPopupCoroutine = StartCoroutine(CRShowBookADemoPopup(BookADemoDelaySeconds, popupType));
        }

        public void StopShowBookADemoCoroutine()
        {
            if (_bookADemoPopupCoroutine != null)
            {
                StopCoroutine(_bookADemoPopupCoroutine);
                _bookADemoPopupCoroutine = null;
            }
        }

        /// <summary>
        /// Waits in scaled time and then shows the popup through the main canvas controller.
        /// </summary>
        private IEnumerator CRShowBookADemoPopup(float seconds, BookADemoPopupController.PopupType popupType)
        {
            yield return new WaitForSeconds(seconds);

           MainCanvasController.BookADemoPopupController.Show(popupType);
        }

        /// <summary>
        /// Both event arguments are ignored; tenant styling is reapplied whenever tenant data has
        /// been read.
        /// </summary>
        private void OnTenantDataRead(object arg0, object arg1)
        {
            SetUIForTenant();
        }

        /// <summary>
        /// Every subscription here has a matching StopListening in OnDisable, so handlers run only
        /// while this component is enabled.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.CannotConnect, OnCannotConnect);

            EventManager.StartListening(Events.AppVersionExpiringSoon, OnAppVersionExpiringSoon);

            EventManager.StartListening(Events.AppVersionExpired, OnAppVersionExpired);

            EventManager.StartListening(Events.AppVersionGetLatest, OnAppVersionGetLatest);

            EventManager.StartListening(Events.TenantDataRead, OnTenantDataRead);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.CannotConnect, OnCannotConnect);

            EventManager.StopListening(Events.AppVersionExpiringSoon, OnAppVersionExpiringSoon);

            EventManager.StopListening(Events.AppVersionExpired, OnAppVersionExpired);

            EventManager.StopListening(Events.AppVersionGetLatest, OnAppVersionGetLatest);

            EventManager.StopListening(Events.TenantDataRead, OnTenantDataRead);
        }

        /// <summary>
        /// Reads the model store panel's own visibility flag directly.
        /// </summary>
        public bool IsModelStoreVisible => _mainCanvasController.ModelStorePanelController.IsVisible;

        /// <summary>
        /// Routes to the panel's Show or Hide; no other UI is changed.
        /// </summary>
        public void SetModelStoreVisible(bool visible)
        {
            if (visible)
            {
                _mainCanvasController.ModelStorePanelController.Show();
            }
            else
            {
                _mainCanvasController.ModelStorePanelController.Hide();
            }
        }
    }
}
