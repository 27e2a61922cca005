/*
 * Switches the app between three viewing modes (Off, Flat, AR) and drives the ARFoundation
 * session, occlusion, environment probes, frame rate, lights and workspace UI to match. ViewInAR
 * is the user-facing toggle: it runs a visual transition and then calls either StartSession or
 * PauseSession, and both of those end up in SetViewingMode. SetViewingMode snapshots the jig's
 * CentreLock and RootParent transforms when leaving Off and restores them on entering any non-AR
 * mode, so AR placement never permanently moves the edited jig. Session components are switched by
 * a coroutine that waits for session state, and a delayed coroutine rechecks camera permission
 * after entering AR, backing out through ViewInAR if it is still missing. Jig placement and
 * home-panel events are subscribed while the component is enabled, to toggle human segmentation
 * and reset the remembered mode.
 */
using System.Collections;
using System;
using DG.Tweening;
using QuanoRen.UI;
using QuanoRen.Analytics;

using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;

using QuanoRen.AR;
using QuanoRen.Core;
using QuanoRen.UIToolkit;

namespace QuanoRen
{
    #region AR Manager

    /// <summary>
    /// Manages AR use cases by connecting ARFoundation features to Jig SDK.
    /// </summary>
    public class ARManager : JigSingleton<ARManager>
    {

        #region Variables (Public)

        /// <summary>
        /// Off is the editing workspace with selection and gizmos, Flat shows the jig fitted to the
        /// screen over a shadow plane without a camera feed, and AR runs the ARFoundation session
        /// with plane placement.
        /// </summary>
        public enum ViewingMode
        {
            Off,
            Flat,
            AR,
        }


        /* Core AR references */
        public bool WillShowCameraPermissionPopup;

        /// <summary>
        /// Awake fills this field directly so loading does not write the preference back; it
        /// defaults to true when no preference has been saved.
        /// </summary>
        private bool _occlusionEnabled;
        /// <summary>
        /// Stored as 1 or 0 under "occlusionEnabled". It is read only when entering AR (to start
        /// the lidar scan) and when a jig is placed (to enable segmentation), so a change takes
        /// effect at the next entry or placement.
        /// </summary>
        public bool OcclusionEnabled
        {
            get => _occlusionEnabled;
            set
            {
                _occlusionEnabled = value;
                PlayerPrefs.SetInt("occlusionEnabled", _occlusionEnabled ? 1 : 0);
            }
        }

        /// <summary>
        /// Distance MoveJig moves CentreLock per call, in CentreLock's own axes.
        /// </summary>
        [SerializeField] private float _jigRepositionIncrement = 1f;
        /// <summary>
        /// Instantiated once in Awake to create PlaneMarkerController.
        /// </summary>
        [SerializeField] private GameObject _planeIndicatorPrefab;
        
        /// <summary>
        /// The prefab is instantiated lazily into ShadowPlane on entering Flat, and that instance
        /// is destroyed when the mode returns to Off.
        /// </summary>
        public GameObject ShadowPlanePrefab;
        public GameObject ShadowPlane;
        
        /* Flags */
        public bool PlaneDetected;

        /// <summary>
        /// Host object that InitEnvironmentProbeManager adds the probe manager component to.
        /// </summary>
        public ARSessionOrigin SessionOrigin;
        
        /// <summary>
        /// Created in Awake and kept inactive until StartPlacement or StartRepositionJig shows it;
        /// PauseSession hides it again.
        /// </summary>
        public PlaneMarkerController PlaneMarkerController
        {
            get; private set;
        }

        /* Status */
        public bool IsJigPlaced;
        
        /// <summary>
        /// Written only by SetViewingMode; ViewInAR reads it to choose between starting and
        /// pausing.
        /// </summary>
        public ViewingMode CurrentMode
        {
            get; private set;
        }
        
        /// <summary>
        /// StartSession reads this to reopen Flat instead of AR. It changes only when
        /// SetViewingMode runs with its flag set and is reset to Off when the home panel opens.
        /// </summary>
        public ViewingMode LastUsedMode
        {
            get; private set;
        }

        /// <summary>
        /// Check if AR is on
        /// </summary>
        public bool ArSessionEnabled => _session != null && _session.enabled;

        /// <summary>
        /// True from the start of ViewInAR until its transition callback finishes.
        /// </summary>
        public static bool IsARInTransition => _isARInTransition;

        [TextArea] public string TapToPlaceString;
        /// <summary>
        /// Put into the placement text by StartRepositionJig.
        /// </summary>
        [TextArea] public string FindSurfaceString;
        [TextArea] public string CantFindSurfaceString;

        #endregion Variables (Public)


        #region Variables (Serialized Private)

        /// <summary>
        /// Camera whose AR background, outline effect, clear flags and projection matrix are
        /// switched between modes.
        /// </summary>
        [SerializeField] private Camera _camera;
        /// <summary>
        /// Seconds CameraPermissionCheckTimer waits after entering AR before checking permission.
        /// </summary>
        [SerializeField] private float DelayBeforeCameraPermissionCheck;
        [SerializeField] private ARSession _session;
        /// <summary>
        /// Enabled together with the session and disabled when it shuts down.
        /// </summary>
        [SerializeField] private ARInputManager _arInputManager;
        /// <summary>
        /// Its subsystem is started and stopped by SetSegmentationActive to turn human segmentation
        /// on and off.
        /// </summary>
        [SerializeField] private AROcclusionManager _occlusionManager;

        #endregion Variables (Serialized Private)

        /// <summary>
        /// Used in Flat mode to place the jig without a detected plane.
        /// </summary>
        public ARHitTest ARHitTest;

        /// <summary>
        /// When true, entering AR adds an environment probe manager for live reflections.
        /// </summary>
        public bool UseLiveReflections = false;

        /// <summary>
        /// Created at runtime when missing and destroyed on every non-AR mode. Unity reports a
        /// destroyed component as null, so the next AR entry adds a fresh one.
        /// </summary>
        [SerializeField] private AREnvironmentProbeManager _arEnvironmentProbeManager = null;

        /// <summary>
        /// Snapshot of the editing transforms, taken when leaving Off and written back when
        /// switching to Flat or Off.
        /// </summary>
        private Vector3 _originalCentrelockPosition;
        private Quaternion _originalCentrelockRotation;
        private Vector3 _originalCentrelockScale;
        private Vector3 _originalRootParentPosition;
        private Quaternion _originalRootParentRotation;
        private Vector3 _originalRootParentScale;
        
        /// <summary>
        /// Directional light values captured in Start; ResetLights writes them back when the
        /// session pauses.
        /// </summary>
        private float _originalLightIntensity;
        private float _originalColorTemperature;
        private Color _originalColor;

        /// <summary>
        /// Scans with the occlusion preset while in AR with occlusion enabled, and stops on any
        /// other mode.
        /// </summary>
        [SerializeField] private LidarScanner _lidarScanner;
        [SerializeField] private MeshClassificationPreset _environmentOcclusionPreset;

        /// <summary>
        /// Last non-empty origin passed to ViewInAR; sent with the analytics event when the session
        /// pauses.
        /// </summary>
        private string _sessionOrigin;

        /// <summary>
        /// Static, so the transition state is readable without the instance.
        /// </summary>
        private static bool _isARInTransition;

        /// <summary>
        /// Kept so a pending permission check can be stopped on leaving AR or restarted on
        /// re-entering it.
        /// </summary>
        private Coroutine _cameraPermissionCheckCoroutine;


        #region Class Code

        // - - - - - - - - - - - - - - - - Override - - - - - - - - - - - - - - - -

        public override void Awake()
        {
            base.Awake();
            // A missing key counts as enabled; any stored value above zero also counts as enabled.
            _occlusionEnabled = !PlayerPrefs.HasKey("occlusionEnabled") ||
                                 PlayerPrefs.GetInt("occlusionEnabled") > 0;

            // Spawned at the world origin and hidden straight away; it is shown only during
            // placement or repositioning.
            PlaneMarkerController = Instantiate(_planeIndicatorPrefab, Vector3.zero, Quaternion.identity).GetComponent<PlaneMarkerController>();
            PlaneMarkerController.gameObject.SetActive(false);
        }

        private void Start()
        {   
            // Baseline light settings, read after GameManager's light exists so ResetLights can
            // restore them later.
            _originalColorTemperature = GameManager.Instance.DirectionalLight.colorTemperature;
            _originalLightIntensity = GameManager.Instance.DirectionalLight.intensity;
            _originalColor = GameManager.Instance.DirectionalLight.color;

            // Segmentation starts off; the call returns early on devices without an occlusion
            // subsystem.
            SetSegmentationActive(false);
        }

        // - - - - - - - - - - - - - - - - AR Session - - - - - - - - - - - - - - - -

        /// <summary>
        /// Resets the ARFoundation session
        /// </summary>
        public void ResetArSession(Action callback = null)
        {
            // Without a session the callback is never invoked, so callers must not depend on it in
            // that case.
            if (_session == null)
            {
                return;
            }

            StartCoroutine(CRResetArSession(callback));
        }

        /// <summary>
        /// Waits a fixed 3.5 seconds after the reset before the callback, whatever state the
        /// session has reached by then.
        /// </summary>
        IEnumerator CRResetArSession(Action callback = null)
        {
            _session.Reset();

            yield return new WaitForSeconds(3.5f);
                
            callback?.Invoke();
        }

        // - - - - - - - - - - - - - - - - AR Session Switch - - - - - - - - - - - - - - - -
        public void SetARSessionComponents(bool enable, Action callback = null)
        {
            // Runs as a coroutine, so the caller continues before enabling finishes. The disable
            // branch has no yield, so it completes within this call.
            StartCoroutine(CRSetARSessionComponents(enable, callback));
        }

        IEnumerator CRSetARSessionComponents(bool enable, Action callback)
        {
            if (enable)
            {
                // On the first enable the popup flag is raised and the preference recorded.
                // ViewInAR deletes the key when permission is not granted, so the flag is raised
                // again next time.
                if (PlayerPrefs.GetInt("hasSeenCameraPermissionPopup") != 1)
                {
                    JigSingleton<ARManager>.Instance.WillShowCameraPermissionPopup = true;
                    PlayerPrefs.SetInt("hasSeenCameraPermissionPopup", 1);
                }
                
                // When permission is denied nothing is enabled, but the callback below still runs.
                if (!GetCheckCameraPermissionPlugin.IsCameraPermissionDenied())
                {
                    JigSingleton<ARManager>.Instance._session.enabled = true;
                    // Input is enabled only once the session has at least begun initializing, and
                    // the camera background a frame later.
                    yield return new WaitUntil(() => ARSession.state >= ARSessionState.SessionInitializing);

                    _arInputManager.enabled = enable;

                    yield return null;

                    JigSingleton<ARManager>.Instance._camera.GetComponent<QuanoRen.AR.JigARCameraBackground>().enabled = enable;
                    // The popup flag stays set until the session reaches tracking, which means the
                    // permission prompt has been passed.
                    yield return new WaitUntil(() => ARSession.state >= ARSessionState.SessionTracking);
                    JigSingleton<ARManager>.Instance.WillShowCameraPermissionPopup = false;
                }
            }
            else
            {
                // Shutdown order: session, segmentation, input and camera feed, then a
                // solid-colour clear with the default background so no stale camera frame remains.
                JigSingleton<ARManager>.Instance._session.enabled = false;
                SetSegmentationActive(false);
                _arInputManager.enabled = false;
                JigSingleton<ARManager>.Instance._camera.GetComponent<QuanoRen.AR.JigARCameraBackground>().enabled = false;
                JigSingleton<ARManager>.Instance._camera.clearFlags = CameraClearFlags.SolidColor;
                GameManager.Instance.ResetCameraBackgroundColor();
            }
            
            // Invoked after both branches, including the case where permission was denied and
            // nothing was enabled.
            callback?.Invoke();
        }

        // - - - - - - - - - - - - - - - - - - AR Features - - - - - - - - - - - - - - - - - 
        public static bool SupportsSegmentation()
        {
            // Reports true only when the occlusion subsystem exists and its descriptor says human
            // segmentation depth is definitely Supported; Unknown counts as false.
            var occlusionSubsystem = JigSingleton<ARManager>.Instance._occlusionManager.subsystem;
            return occlusionSubsystem != null &&
                    occlusionSubsystem.subsystemDescriptor.humanSegmentationDepthImageSupported ==
                    UnityEngine.XR.ARSubsystems.Supported.Supported;
        }

        public void MoveJig(Vector3 direction)
        {
            // Moving is ignored until a jig has been placed.
            if (!IsJigPlaced) { return; }
            // Only the direction counts: (0, 0, 5) moves by exactly _jigRepositionIncrement, and a
            // zero vector stays zero and does not move the jig.
            direction = direction.normalized;
            
            direction = new Vector3(direction.x, direction.y, direction.z);
            
            // Space.Self moves along CentreLock's own rotated axes rather than the world's.
            GameManager.Instance.CentreLock.transform.Translate(direction * _jigRepositionIncrement, Space.Self);
        }

        // - - - - - - - - - - - - - - - - - - AR Features - - - - - - - - - - - - - - - - - 

        /// <summary>
        /// Calls the session to switch between 3 viewing modes: Off, AR, Flat
        /// </summary>
        public void ViewInAR(string origin)
        {
            // A null or empty origin keeps the previous one for the analytics log in PauseSession.
            if (!string.IsNullOrEmpty(origin)) { _sessionOrigin = origin; }
            if (HintManager.Instance != null)
            {
                // Hints are hidden immediately so none stay on screen across the mode switch.
                HintManager.Instance.Hide("reposition", false);
                HintManager.Instance.Hide("present", false);
                HintManager.Instance.Hide("undoredo", false);
                HintManager.Instance.Hide("jigInfo", false);
                HintManager.Instance.Hide("effectsPreview", false);
            }

            UIController.Instance.MainCanvasController.NotificationPanelController.Hide(0f, false);

            if (JigSingleton<UIManager>.Instance != null)
            {
                JigSingleton<UIManager>.Instance.PlayEnterARSound();
            }
            
            // Raised before the transition starts and cleared at the end of its callback.
            _isARInTransition = true;
            
            // The branch is chosen from CurrentMode when the transition callback runs, not when
            // ViewInAR was called.
            UIController.Instance.MainCanvasController.ARTransitionController.DoTransition(() =>
            {
                UIController.Instance.MainCanvasController.HomePanelController.Hide(false);

                if (CurrentMode == ViewingMode.Off)
                {
                    // The current stage is saved before entering a viewing mode only if the jig
                    // was loaded for editing and the user may edit it.
                    if (GameManager.Instance.IsJigLoadedForEditing && DataManager.JigMetaData.UserCanEdit())
                    {
                        StageManager.Instance.SaveCurrentStage();
                    }
                    StartSession();
                }
                else
                {
                    // Leaving a viewing mode: PauseSession switches to Off first, which restores
                    // the editing transform before the workspace returns.
                    PauseSession();

                    UIController.Instance.MainCanvasController.NavigationBar.ToggleViewInARButton(false, false);

                    // View-only jigs have no edit view to return to, so the workspace is exited
                    // instead.
                    if (GameManager.Instance.ViewOnly)
                    {
                        GameManager.Instance.ExitWorkspace(null, false);
                    }
                    else
                    {
                        GameManager.Instance.CurrentView = GameManager.AppView.Edit;
                    }

                    // Without camera permission the session cannot have shown anything. This
                    // branch clears the popup key, leaves the tutorial, example jig or workspace,
                    // and offers the device settings.
                    if (!GetCheckCameraPermissionPlugin.IsCameraPermissionGranted())
                    {
                        PlayerPrefs.DeleteKey("hasSeenCameraPermissionPopup");
                        JigSingleton<ARManager>.Instance.WillShowCameraPermissionPopup = false;

                        if (UIController.Instance.TutoController.IsTutorial)
                        {
                            UIController.Instance.TutoController.OnSkipTutorialButtonClicked();
                        }
                        else if (GameManager.Instance.IsViewingExampleJig)
                        {
                            UIController.Instance.MainCanvasController.OnboardingPanelController.ExitExampleJig();
                        }
                        else
                        {
                            GameManager.Instance.ExitWorkspace(null, true);
                        }

                        AlertManager.ShowNativeAlert(
                            "QuanoRen needs access to your camera",
                            "To view your Jigs in augmented reality, QuanoRen will need access to your camera. Please go to your device's Settings -> Privacy -> Camera and enable QuanoRen. This will restart your app. Please save your Jig first."
                            ,
                            "Go to camera settings",
                            () =>
                            {
                                // Opens the iOS app settings page through the native plugin's
                                // settings URL.
                                OpenUrlWrapper.OpenUrl(SA.iOS.UIKit.ISN_UIApplication.OpenSettingsURLString);
                            },
                            "Cancel", () => {}
                        );

                        // Backup is saved because enabling the permission in settings restarts the
                        // app, as the alert text says.
                        AutoSaveManager.SaveBackup(true);
                    }
                }
                
                // Cleared inside the callback, so it stays true for the whole transition
                // animation.
                _isARInTransition = false;
            });
        }

        public static void StartSession()
        {
            // Clears any pending stage arrival transition before viewing.
            StageManager.Instance.LastArrivalTransition = null;

            if (GameManager.Instance.CameraOrbit)
            {
                GameManager.Instance.CameraOrbit.SetCameraView(bl_CameraOrbit.CameraView.Perspective);
            }

            // Flat is chosen when it was the last mode used or on desktop, which has no AR. Both
            // calls pass false, so starting a session never changes LastUsedMode.
            if (ARManager.Instance.LastUsedMode == ViewingMode.Flat || GameManager.Instance.IsDesktop)
            {
                // Start Flat View
                ARManager.Instance.SetViewingMode(ViewingMode.Flat, false);
                // Flat view starts at viewpoint 0 of the current stage, with no animation.
                ViewpointManager.Instance.MoveCameraToViewpoint(StageManager.Instance.CurrentStage, 0, false);
            }
            else
            {
                // Start AR session
                ARManager.Instance.SetViewingMode(ViewingMode.AR, false);
            }
            
            // The editing ground platform is hidden in both viewing modes and shown again by
            // PauseSession.
            GameManager.Instance.GroundPlatform.SetVisibility(false);

            ActivityTimerManager.StartTimer("ViewingJig");
            
            EventManager.TriggerEvent(Events.EnteredAR);
        }

        /// <summary>
        /// Switches to Off first, which restores transforms and shuts the session down, before the
        /// visual state is reset.
        /// </summary>
        public static void PauseSession()
        {
            // Pause AR Session
            ARManager.Instance.SetViewingMode(ViewingMode.Off, false);
            
            // With effects turned off, spin effects are reset on every element so the editor shows
            // them at rest.
            if (!GameManager.ShowEffects)
            {
                foreach (var element in ElementManager.Instance.JigElements)
                {
                    element.ResetSpinEffect();
                }
            }
            
            ResetLights();
            // Fades the jig back in, since StartPlacement and StartRepositionJig fade it out.
            ElementManager.Instance.FadeInJig(1f, GameManager.Instance.TweenSpeed);
            GameManager.Instance.GroundPlatform.SetVisibility(true);
            ARManager.Instance.PlaneMarkerController.gameObject.SetActive(false);

            // Analytics for the finished viewing session, tagged with the origin stored by
            // ViewInAR.
            JigAnalytics.LogJigViewed(ARManager.Instance._sessionOrigin);
            EventManager.TriggerEvent(Events.LeftAR);
        }

        private static void InitEnvironmentProbeManager()
        {
            // A probe manager is added only when live reflections are wanted and none exists yet,
            // set up for automatic placement with trilinear HDR environment textures.
            if (JigSingleton<ARManager>.Instance.UseLiveReflections
                && JigSingleton<ARManager>.Instance._arEnvironmentProbeManager == null)
            {
                JigSingleton<ARManager>.Instance._arEnvironmentProbeManager = JigSingleton<ARManager>.Instance.SessionOrigin.gameObject.AddComponent<AREnvironmentProbeManager>();

                JigSingleton<ARManager>.Instance._arEnvironmentProbeManager.automaticPlacementRequested = true;
                JigSingleton<ARManager>.Instance._arEnvironmentProbeManager.environmentTextureFilterMode = FilterMode.Trilinear;
                JigSingleton<ARManager>.Instance._arEnvironmentProbeManager.environmentTextureHDRRequested = true;
            }
        }

        private static void RemoveEnvironmentProbes()
        {
            if (JigSingleton<ARManager>.Instance._arEnvironmentProbeManager != null)
            {
                // Destroys only the component; the session origin object stays.
                Destroy(JigSingleton<ARManager>.Instance._arEnvironmentProbeManager);
            }
        }

        /// <summary>
        /// If permission is still not granted after the delay, the event is logged and ViewInAR is
        /// called. Because the mode is AR by then, that call takes the exit branch with the
        /// settings alert.
        /// </summary>
        private IEnumerator CameraPermissionCheckTimer()
        {   
            yield return new WaitForSeconds(DelayBeforeCameraPermissionCheck);

            if (!GetCheckCameraPermissionPlugin.IsCameraPermissionGranted())
            {
                JigAnalytics.LogNoCameraPermission();
                JigSingleton<ARManager>.Instance.ViewInAR("AR");
            }
        }

        /// <summary>
        /// Captures local transforms; with no RootParent it stores the identity transform (zero
        /// position, no rotation, unit scale).
        /// </summary>
        private static void SaveJigTransform()
        {
            JigSingleton<ARManager>.Instance._originalCentrelockPosition = GameManager.Instance.CentreLock.transform.localPosition;
            JigSingleton<ARManager>.Instance._originalCentrelockRotation = GameManager.Instance.CentreLock.transform.localRotation;
            JigSingleton<ARManager>.Instance._originalCentrelockScale = GameManager.Instance.CentreLock.transform.localScale;

            if (GameManager.Instance.RootParent != null)
            {
                JigSingleton<ARManager>.Instance._originalRootParentPosition = GameManager.Instance.RootParent.transform.localPosition;
                JigSingleton<ARManager>.Instance._originalRootParentRotation = GameManager.Instance.RootParent.transform.localRotation;
                JigSingleton<ARManager>.Instance._originalRootParentScale = GameManager.Instance.RootParent.transform.localScale;
            }
            else
            {
                Debug.Log("No root parent");
                JigSingleton<ARManager>.Instance._originalRootParentPosition = new Vector3(0, 0, 0);
                JigSingleton<ARManager>.Instance._originalRootParentRotation = Quaternion.identity;
                JigSingleton<ARManager>.Instance._originalRootParentScale = new Vector3(1, 1, 1);
            }
        }

        /// <summary>
        /// RootParent is written back only if one exists now, so an identity snapshot is never
        /// applied to an object added later.
        /// </summary>
        private static void RestoreCentrelockTransform()
        {
            GameManager.Instance.CentreLock.transform.localPosition = JigSingleton<ARManager>.Instance._originalCentrelockPosition;
            GameManager.Instance.CentreLock.transform.localRotation = JigSingleton<ARManager>.Instance._originalCentrelockRotation;
            GameManager.Instance.CentreLock.transform.localScale = JigSingleton<ARManager>.Instance._originalCentrelockScale;

            if (GameManager.Instance.RootParent)
            {
                GameManager.Instance.RootParent.transform.localPosition = JigSingleton<ARManager>.Instance._originalRootParentPosition;
                GameManager.Instance.RootParent.transform.localRotation = JigSingleton<ARManager>.Instance._originalRootParentRotation;
                GameManager.Instance.RootParent.transform.localScale = JigSingleton<ARManager>.Instance._originalRootParentScale;
            }
        }

        /// <summary>
        /// Does nothing on devices without an occlusion manager or subsystem. Turning on starts the
        /// subsystem before requesting Best modes; turning off disables the modes before stopping
        /// it.
        /// </summary>
        public static void SetSegmentationActive(bool on)
        {
            if (JigSingleton<ARManager>.Instance._occlusionManager == null ||
                JigSingleton<ARManager>.Instance._occlusionManager.subsystem == null)
            {
                return;
            }
            
            if (on)
            {
                JigSingleton<ARManager>.Instance._occlusionManager.subsystem.Start();
                JigSingleton<ARManager>.Instance._occlusionManager.requestedHumanDepthMode = UnityEngine.XR.ARSubsystems.HumanSegmentationDepthMode.Best;
                JigSingleton<ARManager>.Instance._occlusionManager.requestedHumanStencilMode = UnityEngine.XR.ARSubsystems.HumanSegmentationStencilMode.Best;
            }
            else
            {
                JigSingleton<ARManager>.Instance._occlusionManager.requestedHumanDepthMode = UnityEngine.XR.ARSubsystems.HumanSegmentationDepthMode.Disabled;
                JigSingleton<ARManager>.Instance._occlusionManager.requestedHumanStencilMode = UnityEngine.XR.ARSubsystems.HumanSegmentationStencilMode.Disabled;
                JigSingleton<ARManager>.Instance._occlusionManager.subsystem.Stop();
            }
        }
        
        /// <summary>
        /// Central mode switch. Every call updates CurrentMode, and then the Off, non-AR, AR and
        /// Flat blocks run in order. Flat therefore runs the non-AR teardown before its own setup.
        /// setLastModeFlag controls whether a non-Off mode is remembered in LastUsedMode.
        /// </summary>
        public void SetViewingMode(ViewingMode mode, bool setLastModeFlag = true)
        {
            // The snapshot is taken only when leaving Off, so switching between Flat and AR keeps
            // the original editing transform rather than a placed one.
            if (ARManager.Instance.CurrentMode == ViewingMode.Off)
            {
                SaveJigTransform();
            }
            
            CurrentMode = mode;
            
            // lastMode keeps the stored value unless a non-Off mode is entered with the flag set.
            // It is written back at the end, so Off never overwrites it. Example:
            // SetViewingMode(Flat) from AR stores Flat, and the next StartSession opens Flat.
            var lastMode = ARManager.Instance.LastUsedMode;

            if (mode != ViewingMode.Off)
            {
                // Only update UI if we are entering a viewing mode
                GameManager.Instance.CurrentView = GameManager.AppView.View;

                // Viewing modes disable selection, the UI camera, gizmos and outline effect, and
                // the Off block turns them back on.
                SelectionManager.Instance.SelectionEnable = false;
                SelectionManager.Instance.UnselectAll(false);
                GameManager.Instance.UICamera.gameObject.SetActive(false);
                GizmoManager.Instance.gameObject.SetActive(false);
                UIController.Instance.MainCanvasController.ARUIPanelController.Show();
                UIController.Instance.MainCanvasController.HomePanelController.Hide(true);
                UIController.Instance.SetWorkspaceVisibility(false);

                var outlineEffect = ARManager.Instance._camera.GetComponent<cakeslice.OutlineEffect>();
                if (outlineEffect != null)
                {
                    outlineEffect.enabled = false;
                }

                if (setLastModeFlag)
                {
                    lastMode = mode;
                }
            }

            if (mode != ViewingMode.AR)
            {
                // Runs for both Off and Flat: camera-free graphics settings, probes removed,
                // session shut down, permission timer cancelled and lidar scan stopped.
                GameManager.Instance.ResetCameraBackgroundColor();
                SettingsManager.Graphics.Apply(ConfigurationType.Normal);
                ARManager.RemoveEnvironmentProbes();
                SetARSessionComponents(false);
                if (ARManager.Instance._cameraPermissionCheckCoroutine != null)
                {
                    ARManager.Instance.StopCoroutine(ARManager.Instance._cameraPermissionCheckCoroutine);
                    ARManager.Instance._cameraPermissionCheckCoroutine = null;
                }
                _lidarScanner.StopScan();
                
                // When the app is not focused, the rate is stored in LastFrameRate instead of
                // being applied now.
                if (Application.isFocused)
                {
                    Application.targetFrameRate = GameManager.TARGET_STANDARD_FRAME_RATE;
                }
                else
                {
                    GameManager.Instance.LastFrameRate = GameManager.TARGET_STANDARD_FRAME_RATE;
                }
                
                UIController.Instance.MainCanvasController.ARPlacementText.SetActive(false);
                // Restores the editing transform saved when Off was left, undoing any AR placement
                // or MoveJig offsets.
                RestoreCentrelockTransform();
                
                if (GameManager.Instance.RootParent)
                {
                    GameManager.Instance.RootParent.SetActive(true);
                    // Keeps GameManager's cached RootParentScale in step with the restored scale.
                    GameManager.Instance.RootParentScale = GameManager.Instance.RootParent.transform.localScale;
                }
                UIController.Instance.TouchPadArea.SetActive(true);
                
                // Reset projection matrix after AR switched off, otherwise the element outline will break
                ARManager.Instance._camera.ResetProjectionMatrix();

                GameManager.Instance.CameraOrbit.enabled = true;
            }

            if (mode == ViewingMode.AR)
            {
                
                SettingsManager.Graphics.Apply(ConfigurationType.AR);
                ARManager.InitEnvironmentProbeManager();
                // Session enabling continues in a coroutine, so the camera feed and tracking
                // arrive after this method returns.
                SetARSessionComponents(true);

                if (OcclusionEnabled)
                {
                    _lidarScanner.StartScan(_environmentOcclusionPreset);                    
                }
                
                // The AR frame rate is applied now when focused, otherwise stored in
                // LastFrameRate.
                if (Application.isFocused)
                {
                    Application.targetFrameRate = GameManager.TARGET_AR_FRAME_RATE;
                }
                else
                {
                    GameManager.Instance.LastFrameRate = GameManager.TARGET_AR_FRAME_RATE;
                }
                
                UIController.Instance.MainCanvasController.ARPlacementText.SetActive(true);
                UIController.Instance.TouchPadArea.SetActive(false);
                GameManager.Instance.CameraOrbit.enabled = false;

                // LastUsedMode has not been written back yet here, so the reposition event carries
                // the mode that was used before this call.
                if (!ARManager.Instance.IsJigPlaced)
                {
                    ARManager.Instance.StartPlacement();
                }
                else
                {
                    ARManager.Instance.StartRepositionJig(ARManager.Instance.LastUsedMode);
                }
                // Any earlier permission timer is stopped so only one check is pending per AR
                // entry.
                if (ARManager.Instance._cameraPermissionCheckCoroutine != null)
                {
                    ARManager.Instance.StopCoroutine(ARManager.Instance._cameraPermissionCheckCoroutine);
                }
                ARManager.Instance._cameraPermissionCheckCoroutine = ARManager.Instance.StartCoroutine(ARManager.Instance.CameraPermissionCheckTimer());
            }

            if (mode == ViewingMode.Flat)
            {
                EventManager.TriggerEvent(Events.EnteredFlat);
                
                // Flat fits the jig to the screen and places it without hit testing.
                GameManager.Instance.FitJigToScreen();

                // Created once per Flat entry from Off. Its uniform scale is 200 times the largest
                // planar extent of the jig bounds, so extents of 0.5 give a scale of 100.
                if (ARManager.Instance.ShadowPlane == null)
                {
                    ARManager.Instance.ShadowPlane = Instantiate(ARManager.Instance.ShadowPlanePrefab);
                    ARManager.Instance.ShadowPlane.transform.rotation = Quaternion.identity;
                    ARManager.Instance.ShadowPlane.transform.localScale =
                        JigUtilities.UniformVector(
                            JigUtilities.MaxPlaneDimension(JigUtilities.GetJigTotalBounds().extents) * 200f);
                }
                // Moved to the jig's centre on every Flat entry, even when the plane already
                // exists.
                ARManager.Instance.ShadowPlane.transform.position =
                    GameManager.Instance.CentreLock.transform.position;
                    
                ARManager.Instance.ARHitTest.PlaceJig();
            }
            
            if (mode == ViewingMode.Off)
            {
                SelectionManager.Instance.SelectionEnable = true;
                GameManager.Instance.UICamera.gameObject.SetActive(true);
                GizmoManager.Instance.gameObject.SetActive(true);
                UIController.Instance.MainCanvasController.ARUIPanelController.Hide();
                UIController.Instance.SetWorkspaceVisibility(true);

                var outlineEffect = ARManager.Instance._camera.GetComponent<cakeslice.OutlineEffect>();
                if (outlineEffect != null)
                {
                    outlineEffect.enabled = true;
                }

                // CentreLock scale goes back to the jig's global scale, discarding any AR pinch
                // scaling.
                GameManager.Instance.CentreLock.transform.localScale = Vector3.one * DataManager.JigMetaData.GlobalScale;
                UIController.Instance.DescriptionCanvasController.ShowHiddenLabels();
                // Clears the placed flag, so the next AR entry starts fresh placement instead of
                // repositioning.
                ARManager.Instance.IsJigPlaced = false;
                Destroy(ARManager.Instance.ShadowPlane);
            }

            ARManager.Instance.LastUsedMode = lastMode;
            // The panel UI is updated after LastUsedMode is stored, for every mode including Off.
            UIController.Instance.MainCanvasController.ARUIPanelController.SetViewingModeUI(mode);
        }

        public static void ResetLights()
        {
            GameManager.Instance.DirectionalLight.intensity = ARManager.Instance._originalLightIntensity;
            GameManager.Instance.DirectionalLight.colorTemperature = ARManager.Instance._originalColorTemperature;
            GameManager.Instance.DirectionalLight.color = ARManager.Instance._originalColor;
        }

        /// <summary>
        /// Desktop and Flat reset the orbit zoom. Mobile AR tweens CentreLock back to the jig's
        /// global scale over 0.3 seconds.
        /// </summary>
        public void ResetScale()
        {
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                GameManager.Instance.CameraOrbit.ResetCameraZoom();
            }
            else
            {
                if (CurrentMode == ViewingMode.AR)
                {
                    GameManager.Instance.CentreLock.transform.DOScale(DataManager.JigMetaData.GlobalScale, 0.3f);
                }
                else
                {   
                    GameManager.Instance.CameraOrbit.ResetCameraZoom();
                }
            }
        }

        /// <summary>
        /// Hides the jig instantly and shows the marker in its off state until a surface is found.
        /// </summary>
        public void StartPlacement()
        {
            ElementManager.Instance.FadeOutJig(0, 0);
            PlaneMarkerController.SetMarkerOff();
            PlaneMarkerController.gameObject.SetActive(true);
        }

        /// <summary>
        /// Segmentation is turned off while repositioning, and OnJigPlaced turns it back on once
        /// the jig is placed again.
        /// </summary>
        public void StartRepositionJig(ViewingMode lastModeUsed)
        {
            UIController.Instance.MainCanvasController.ARUIPanelController.FadeOutActiveCanvas();
            ElementManager.Instance.FadeOutJig(0.3f, GameManager.Instance.TweenSpeed);
            ARManager.SetSegmentationActive(false);
            PlaneMarkerController.SetMarkerOff();
            PlaneMarkerController.MoveToOffPosition();
            PlaneMarkerController.gameObject.SetActive(true);
            UIController.Instance.MainCanvasController.ARPlacementText.SetActive(true);
            UIController.Instance.MainCanvasController.ARPlacementText.GetComponentInChildren<TMP_Text>().text = FindSurfaceString;
            // Listeners receive the mode that was in use before the reposition began.
            EventManager.TriggerEvent(Events.RequestedReposition, lastModeUsed);
        }

        /// <summary>
        /// Segmentation is enabled only when occlusion is turned on and the current mode is AR, so
        /// a Flat placement leaves it off.
        /// </summary>
        private void OnJigPlaced(object sender, object data)
        {
            if (!ARManager.Instance.OcclusionEnabled || ARManager.Instance.CurrentMode != ViewingMode.AR)
            {
                return;
            }
            
            ARManager.SetSegmentationActive(true);
        }

        /// <summary>
        /// Returning home forgets the last mode, so the next StartSession opens AR unless on
        /// desktop.
        /// </summary>
        private void OnEnteringHomePanel(object arg0, object arg1)
        {
            LastUsedMode = ViewingMode.Off;
        }

        /// <summary>
        /// Both listeners are added here and removed in OnDisable, so events are handled only while
        /// the component is enabled.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.JigPlaced, OnJigPlaced);
            EventManager.StartListening(Events.EnteringHomePanel, OnEnteringHomePanel);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.JigPlaced, OnJigPlaced);
            EventManager.StopListening(Events.EnteringHomePanel, OnEnteringHomePanel);
        }

        #endregion Class Code
    }

    #endregion AR Manager
}
