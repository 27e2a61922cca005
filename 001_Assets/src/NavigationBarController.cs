/*
 * Drives the workspace navigation bar: it sizes the bar and its buttons per device, slides the bar
 * in from the left and back out with tweens, and passes button and toggle presses on to the game,
 * history, server, UI and analytics singletons. While a jig is loaded, Update recomputes the undo
 * and redo button states every frame from the history stacks. The listeners added in OnEnable and
 * removed in OnDisable keep the AR toggle and the effects-preview toggle in step with workspace
 * entry and exit, model loads, deletions, and stage or effect changes. Some panels close each
 * other when opened. Many toggles are reset with SetIsOnWithoutNotify, so closing a panel does not
 * call back into its own handler.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;

namespace QuanoRen.UI
{
    public class NavigationBarController : UIPanel
    {
        [Space]
        [SerializeField]
        private SimpleToggleV2 _helpToggle;

        [Space]
        [SerializeField]
        private SimpleToggleV2 _addAssetToggle;
        public SimpleToggleV2 AddAssetToggle => _addAssetToggle;

        [SerializeField]
        private AddAssetPanelController _addAssetPanelController;
        public AddAssetPanelController AddAssetPanelController => _addAssetPanelController;

        [SerializeField]
        private ViewJigMenuController _viewJigMenuController;
        public ViewJigMenuController ViewJigMenuController => _viewJigMenuController;

        [Space]
        [SerializeField]
        private Button _modelStoreButton;
        public Button ModelStoreButton => _modelStoreButton;

        [Space]
        [SerializeField]
        private SimpleToggleV2 _settingsToggle;
        public SimpleToggleV2 SettingsButton => _settingsToggle;

        [SerializeField]
        private SimpleToggleV2 _viewInARToggle;
        [SerializeField]
        private SimpleToggleV2 _elementTreeToggle;
        public SimpleToggleV2 ElementTreeToggle => _elementTreeToggle;
        public GameObject ViewInARButton => _viewInARToggle.gameObject;

        [SerializeField]
        private Button _orbitButton;
        public Button OrbitButton => _orbitButton;

        [SerializeField]
        private Button _undoButton;
        public Button UndoButton => _undoButton;

        [SerializeField]
        private Button _redoButton;
        public Button RedoButton => _redoButton;

        [SerializeField]
        private SimpleToggleV2 _previewEffectsToggle;

        [Header("View AR tooltip")]
        [SerializeField]
        private Tooltip _viewARToolTip;

        [Header("Help Panel")]
        [SerializeField]
        private PopoverMenu _helpMenuPopover;
        [SerializeField]
        private GameObject _helpButtonBulletNotification;

        [SerializeField]
        private ToggleGroup _topToggleGroup;

        [SerializeField]
        private VerticalLayoutGroup _topButtonContainer;
        [SerializeField]
        private VerticalLayoutGroup _bottomButtonContainer;

        [Header("Size Settings for Bar Width and Button Sizes Per Device")]
        [SerializeField] private Vector2 _barAndButtonWidth_IPHONE = new Vector2 (120, 113.0f);
        [SerializeField] private Vector2 _barButtonWidth_IPHONEX = new Vector2 (90, 83);
        [SerializeField] private Vector2 _barButtonWidth_IPAD = new Vector2 (90, 83);

        [Header("Staff ONLY")]
        [SerializeField]
        private JigToggleButtons _staffToggle;
        [SerializeField]
        private GameObject _staffPanel;
        [SerializeField]
        private Button _parentingButton;
        #region Button Getters
        public Button ParentingButton => _parentingButton;
        #endregion

        /// <summary>
        /// True only while the slide-in tween started by Show is playing; Hide does not store its
        /// tween, so this stays false while the bar slides out.
        /// </summary>
        public bool IsNavBarTweening => _navigationBarTween != null && _navigationBarTween.IsPlaying();
        
        private Tween _navigationBarTween;

        [SerializeField]
        private CameraOrientationIconController _cameraOrientationIconController;
        private bl_CameraOrbit _cameraOrbit;
        /// <summary>
        /// Total horizontal space the bar takes from the left edge; for example, a bar width of 90
        /// with a safe inset of 44 gives 134.
        /// </summary>
        public float WidthWithOffset => _rect.rect.width + UIController.SafeInsetLeft;

        protected override void Start()
        {
            base.Start();
            
            // Hook into bl_CameraOrbit to update icon when camera angle changes
            if (JigSingleton<GameManager>.Instance.MainCamera.TryGetComponent(out bl_CameraOrbit cameraOrbit))
            {
                _cameraOrbit = cameraOrbit;
                
                // The lambda is never removed, so it keeps updating the orientation icon for as
                // long as the orbit component raises the event.
                cameraOrbit.OnCameraViewChanged += () =>
                {
                    _cameraOrientationIconController.SetIcon(cameraOrbit.CurrentView);
                };
            }
        }

        private void Update()
        {
            if (JigSingleton<GameManager>.Instance.JigLoaded())
            {
                UpdateUndoRedoButtons();

                // Any click hides the "arDisabled" hint unless it lands on the AR toggle while
                // that toggle is disabled; OnARButtonPointerDown shows the hint in exactly that
                // case, so the hint survives its own click.
                if (Input.GetMouseButtonDown(0))
                {
                    RectTransform rectTransform2 = _viewInARToggle.gameObject.GetComponent<RectTransform>();
                    if (_viewInARToggle.interactable || !RectTransformUtility.RectangleContainsScreenPoint(rectTransform2, Input.mousePosition))
                    {
                        JigSingleton<HintManager>.Instance.Hide("arDisabled");
                    }
                }
            }
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            // Phones and tablets stop responding to orientation changes; IphoneX keeps whatever
            // _respondToOrientation already holds.
            if (deviceCategory == DeviceCategory.Iphone)
            {
                SetBarAndContentSize(_barAndButtonWidth_IPHONE);
                _respondToOrientation = false;
            }
            else if (deviceCategory == DeviceCategory.IphoneX)
            {
                SetBarAndContentSize(_barButtonWidth_IPHONEX);
            }
            else
            {
                SetBarAndContentSize(_barButtonWidth_IPAD);
                _respondToOrientation = false; // Ignore orientation check for tablets.
            }

            // Parks the bar fully off-screen to the left, one bar width past the edge, so Show
            // starts its slide from a hidden position.
            _rect.anchoredPosition = new Vector2(-_rect.rect.width, _rect.anchoredPosition.y);

            // The element tree toggle is offered only on devices that are neither Iphone nor
            // IphoneX.
            _elementTreeToggle.gameObject.SetActive(deviceCategory != DeviceCategory.Iphone &&
                                                    deviceCategory != DeviceCategory.IphoneX);
        }


        private void SetBarAndContentSize(Vector2 barButWidth)
        {
            _rect.sizeDelta = new Vector2(barButWidth.x, _rect.sizeDelta.y);
            // Only direct children's LayoutElements are resized, and each gets the same preferred
            // width and height, which keeps the buttons square.
            var topLayoutElements = _topButtonContainer.gameObject.GetComponentsInChildrenOnly<LayoutElement>();
            foreach (LayoutElement ele in topLayoutElements)
            {
                ele.preferredHeight = barButWidth.y;
                ele.preferredWidth = barButWidth.y;
            }
            
            var bottomLayoutElements = _bottomButtonContainer.gameObject.GetComponentsInChildrenOnly<LayoutElement>();
            foreach (LayoutElement ele in bottomLayoutElements)
            {
                ele.preferredHeight = barButWidth.y;
                ele.preferredWidth = barButWidth.y;
            }
        }

        public override void Show()
        {
            // An unset preference reads as 0, so the help bullet shows until
            // OnHelpToggleValueChanged stores 1.
            _helpButtonBulletNotification.gameObject.SetActive(PlayerPrefs.GetInt("WorkshopHelpPanelSeen") <= 0);

            base.gameObject.SetActive(true);
            _isVisible = true;
            // Slides to the left safe inset rather than to 0, so the bar clears a notch or rounded
            // corner; the tween takes 0.3 seconds.
            _navigationBarTween = _rect.DOAnchorPosX(UIController.SafeInsetLeft, 0.3f);
        }

        public override void Hide()
        {
            // Moves the bar left by its own width, fully out of view, over 0.3 seconds.
            _rect.DOAnchorPosX(-_rect.sizeDelta.x, 0.3f);

            if (!_stayActiveWhenHidden)
            {
                base.gameObject.SetActive(_stayActiveWhenHidden);
            }
            _isVisible = false;
        }

        public void HideWithoutTransition()
        {
            // Jumps straight to the hidden position; unlike Hide, it always calls SetActive with
            // _stayActiveWhenHidden.
            _rect.anchoredPosition = new Vector2(-_rect.sizeDelta.x, _rect.anchoredPosition.y);

            base.gameObject.SetActive(_stayActiveWhenHidden);
            _isVisible = false;
        }

        private void UpdateUndoRedoButtons()
        {
            // Undo needs at least two entries on the undo stack, so a stack holding one entry
            // leaves the button disabled. Each branch also checks the current interactable flag,
            // so the state and alpha are written only when they change, not every frame.
            if (JigSingleton<HistoryManager>.Instance.UndoStack.Count > 1 && !UndoButton.interactable)
            {
                UndoButton.interactable = true;
                Color undoColor = UndoButton.targetGraphic.color;
                undoColor.a = 1;
                UndoButton.targetGraphic.color = undoColor;
            }
            else if (JigSingleton<HistoryManager>.Instance.UndoStack.Count <= 1 && UndoButton.interactable)
            {
                UndoButton.interactable = false;
                Color undoColor = UndoButton.targetGraphic.color;
                // A disabled button is dimmed to 30% alpha; the other colour channels are kept.
                undoColor.a = 0.3f;
                UndoButton.targetGraphic.color = undoColor;
            }

            // Redo becomes available as soon as the redo stack holds any entry and is disabled
            // again when it is empty.
            if (JigSingleton<HistoryManager>.Instance.RedoStack.Count > 0 && !RedoButton.interactable)
            {
                RedoButton.interactable = true;
                Color redoColor = RedoButton.targetGraphic.color;
                redoColor.a = 1;
                RedoButton.targetGraphic.color = redoColor;
            }
            else if (JigSingleton<HistoryManager>.Instance.RedoStack.Count == 0 && RedoButton.interactable)
            {
                RedoButton.interactable = false;
                Color redoColor = RedoButton.targetGraphic.color;
                redoColor.a = 0.3f;
                RedoButton.targetGraphic.color = redoColor;
            }
        }

        #region Modal Control
        public void OnARButtonPointerDown()
        {
            // Acts only on a disabled AR toggle. When the tenant is over its jig limit, the hint
            // carries the limit tooltip; otherwise it is shown with empty title and text.
            if (!_viewInARToggle.interactable)
            {
                if (JigSingleton<AccountManager>.Instance.CurrentTenant != null && JigSingleton<AccountManager>.Instance.CurrentTenant.OverLimitWarning.IsOverJigLimit)
                {
                    JigSingleton<HintManager>.Instance.Show("arDisabled", 0.0f, false, 0.0f, "Viewing disabled", JigSingleton<AccountManager>.Instance.CurrentTenant.OverLimitWarning.LimitedJigsTooltip);
                }
                else
                {
                    JigSingleton<HintManager>.Instance.Show("arDisabled", 0.0f, false, 0.0f, "", "");
                }
            }
        }

        public void ToggleViewJigMenu(bool isOn)
        {
            // Sets the toggle without notify so that OnViewJigToggleValueChanged does not run a
            // second time for the same change.
            _viewInARToggle.SetIsOnWithoutNotify(isOn);
            _viewJigMenuController.SetVisible(isOn);
        }

        public void UnselectAll(bool invokeAction = true)
        {
            // invokeAction decides whether each toggle's change handler runs as it is switched
            // off.
            _topToggleGroup.SetAllTogglesOff(invokeAction);
        }

        #endregion

        #region Buttons
        public void OnHomeButtonClicked(bool skipConfirmationPopup = false)
        {
            // Demo sessions skip the save prompt and exit at once.
            if (JigSingleton<ServerManager>.Instance.IsDemo)
            {
                skipConfirmationPopup = true;
            }

            if (!skipConfirmationPopup)
            {
                // Both popup choices leave the workspace: "Don't save" exits directly, and "Save"
                // hands off to SaveAndQuit.
                JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.ShowPopup(
                    "Do you want to save your changes?",
                    "Any unsaved work will be lost",
                    QuanoRen.UIToolkit.PopupType.None,
                    true,
                    new QuanoRen.UIToolkit.PopupButton[]{
                        QuanoRen.UIToolkit.PopupButton.Secondary(
                            "Don't save",
                            () => {JigSingleton<GameManager>.Instance.ExitWorkspace(null, true);},
                            true),
                        QuanoRen.UIToolkit.PopupButton.Primary(
                            "Save",
                            () => { JigSingleton<GameManager>.Instance.SaveAndQuit();},
                            true)});
            }
            else
            {
                JigSingleton<GameManager>.Instance.ExitWorkspace(null, true);
            }
        }

        public void OnJigSettingsToggleValueChanged(bool value)
        {
            // Opening settings closes the element tree, the reverse of what
            // OnElementTreeToggleValueChanged does.
            if (value)
            {
                CloseElementTree();
            }

            // Toggle flips the panel whatever value is, so this relies on the toggle and the panel
            // starting in the same state.
            JigSingleton<UIController>.Instance.MainCanvasController.JigSettings.Toggle();

            if (JigSingleton<HintManager>.Instance != null)
            {
                JigSingleton<HintManager>.Instance.Hide("postSaveJigInfo", true);
            }
        }

        public void OnSaveButtonClicked()
        {
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                // Offline demo sessions cannot save and get the feature-disabled popup instead.
                DemoManager.ShowFeatureDisabledPopup();
            }
            else
            {
                // The save runs only inside this callback, which supplies updateFormatVersion for
                // SaveJig.
                JigSingleton<GameManager>.Instance.CheckBeforeUpdatingFormatVersion((updateFormatVersion) =>
                {
                    // Read before the save starts, so it is true only when this jig has never been
                    // saved.
                    bool hasOnlySavedFromMobileAndDownload = !JigSingleton<DataManager>.Instance.JigHasBeenSavedOnce();
                    // The fourth argument is true only for a first save of a jig whose CanMovo
                    // flag is set; post-save hints are shown from the completion callback.
                    StartCoroutine(JigSingleton<ServerManager>.Instance.SaveJig(false, String.Empty, (x) =>
                    {
                        GameManager.ShowPostSaveHints();
                    }, hasOnlySavedFromMobileAndDownload && DataManager.JigMetaData.CanMovo, true, updateFormatVersion));
				
                    // The performance panel opens right after the save coroutine is started,
                    // without waiting for it to finish, under the same first-save and CanMovo
                    // condition.
                    if (DataManager.JigMetaData.CanMovo && hasOnlySavedFromMobileAndDownload)
                    {
                        JigSingleton<UIController>.Instance.MainCanvasController.PerformancePanelController.Show(true);
                    }
                });

            }
        }

        public void OnCreatePanelToggleValueChanged(bool value)
        {
            // Any replace operation in progress is stopped whether the panel is opening or
            // closing.
            JigSingleton<GameManager>.Instance.StopReplacing();
            if (value)
            {
                // The callback clears the toggle without notify when the panel is closed, so the
                // handler is not re-entered with false.
                _addAssetPanelController.SetVisible(true, () =>
                {
                    if (JigSingleton<HintManager>.Instance)
                    {
                        JigSingleton<HintManager>.Instance.Hide("saveModel");
                    }

                    _addAssetToggle.SetIsOnWithoutNotify(false);
                });
            }
            else
            {
                _addAssetPanelController.SetVisible(false);
            }
        }

        public void OnStaffButtonToggleValueChanged(bool value)
        {
            _staffPanel.SetActive(value);
        }

        public void OnViewJigToggleValueChanged(bool isOn)
        {
            DeviceCategory deviceCategory = JigSingleton<GameManager>.Instance.CurrentDevice;

            // On desktop the toggle opens the view menu; on other devices it switches AR mode.
            if (deviceCategory == DeviceCategory.Desktop)
            {
                if (isOn)
                {
                    _viewJigMenuController.SetVisible(true, () =>
                    {
                        _viewInARToggle.SetIsOnWithoutNotify(false);
                    });
                }
                else
                {
                    _viewJigMenuController.SetVisible(false);
                }
            }
            else
            {
                // Calls ViewInAR only when the toggle disagrees with the current AR state, so a
                // toggle that already matches does nothing; analytics is logged only when turning
                // on.
                if (isOn != JigSingleton<GameManager>.Instance.IsAR)
                {
                    JigSingleton<ARManager>.Instance.ViewInAR("Workshop");
                
                    if (isOn)
                    {
                        JigAnalytics.ViewInARButtonClicked(true);
                    }
                }
            }
        }

        public void OnElementTreeToggleValueChanged(bool value)
        {
            if (value)
            {
                // Opening the element tree closes the settings panel, mirroring
                // OnJigSettingsToggleValueChanged.
                CloseJigSettingsPanel();
            }

            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetElementTreePanelVisibility(value);
            // Logs the new visibility together with the current model count and submesh count.
            JigAnalytics.LogObjectListPanelVisibilityChanged(
                value ? "shown" : "hidden",
                JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Count,
                JigSingleton<DataManager>.Instance.JigData.JigModelData.GetSubmeshCount(false));
        }

        private void CloseElementTree()
        {
            WorkspaceController wc = JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController;

            // The panel is hidden only when it is enabled, so a second call does nothing.
            if (wc.ElementTreeEnabled)
                wc.SetElementTreePanelVisibility(false);
        }

        public void CloseJigSettingsPanel()
        {
            // Sets isOn, not SetIsOnWithoutNotify, so the settings toggle's own change handling
            // runs as the panel closes.
            if (JigSingleton<UIController>.Instance.MainCanvasController.JigSettings.IsVisible)
                _settingsToggle.isOn = false;
        }

        public void OnEffectsPreviewToggleValueChanged(bool value)
        {
            GameManager.ShowEffects = value;
        }

        public void OnParentButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.OnClickParentingButton();
        }

        public void OnBreakParentButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.OnClickBreakParentButton();
        }

        public void OnCameraButtonClicked()
        {
            // Does nothing when Start found no orbit component on the main camera.
            if (_cameraOrbit != null)
            {
                _cameraOrbit.SwitchViews();
                JigAnalytics.LogCameraAngleButtonClicked();
            }
        }

        public void OnUndoButtonClicked()
        {
            JigSingleton<HintManager>.Instance.Hide("undoredo", true);
            JigSingleton<HistoryManager>.Instance.Undo();


            JigAnalytics.LogUndoButtonClicked();
        }

        public void OnRedoButtonClicked()
        {
            JigSingleton<HistoryManager>.Instance.Redo();

            Debug.Log(JigSingleton<HistoryManager>.Instance.RedoStack.Count);

            JigAnalytics.LogRedoButtonClicked();
        }

        public void OnHelpToggleValueChanged(bool value)
        {
            // The help panel counts as seen on any change, closing included, and the bullet is
            // hidden at once.
            PlayerPrefs.SetInt("WorkshopHelpPanelSeen", 1);
            _helpButtonBulletNotification.gameObject.SetActive(false);

            JigAnalytics.LogHelpButtonClicked("workshop");

            _helpMenuPopover.SetVisible(value);
        }

        public void OnBugReportButtonClicked()
        {
            // Builds a mailto link whose percent-encoded body (%0D line breaks) carries the jig
            // id, the account email, the escaped device model and OS, and the escaped app version.
            OpenUrlWrapper.OpenUrl($"mailto:support@modelapp.example?subject=[Bug]&body=Please%20tell%20us%20what%20went%20wrong%0D%0D%0D%0D%0D----------------------%0DJig%20ID:%20{JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id}%0DUser%20name:%20{JigSingleton<AccountManager>.Instance.Email}%0DDevice:%20{UnityEngine.Networking.UnityWebRequest.EscapeURL(SystemInfo.deviceModel)}%20%2F%20{UnityWebRequest.EscapeURL(SystemInfo.operatingSystem)}%0DQuanoRen%20version:%20{UnityWebRequest.EscapeURL(Application.version)}");
        }
        
        public void OnRequestFeatureButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("mailto:contact@modelapp.example?subject=[Feature%20Request]&body=Please%20tell%20us%20which%20feature%20you'd%20like%20to%20see%20in%20QuanoRen%0D");
        }
        
        public void OnEmailButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("mailto:contact@modelapp.example?subject=[QuanoRen]");
        }

        public void OnForumsButtonClicked()
        {
            JigAnalytics.ForumsButtonClicked();
            OpenUrlWrapper.OpenUrl("https://community.modelapp.example");
        }
        #endregion

        protected override void OnDeviceOrientationChanged(bool isLandScapeLeft)
        {
         // Snaps the bar to the left safe inset, with no tween, for either orientation, because
         // the inset may change on rotation; the isLandScapeLeft flag is not read.
         _rect.anchoredPosition = new Vector2 ( UIController.SafeInsetLeft , _rect.anchoredPosition.y);
        }

        #region Event Listeners
        protected override void OnEnable()
        {
            base.OnEnable();
            // Each listener added here has a matching removal in OnDisable, so re-enabling the bar
            // does not add duplicate handlers.
            EventManager.StartListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkSpace);
            EventManager.StartListening("WorkshopThumbnailsLoaded", OnJigFinishedWorkshopLoad);
            
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            EventManager.StartListening("EffectChangedOnJig", OnEffectChanged);
            EventManager.StartListening("PreviewEffectsChanged", OnPreviewEffectsChanged);

            EventManager.StartListening(Events.ModelLoaded, OnModelLoaded);
            EventManager.StartListening("ObjectDeleted", OnObjectDeleted);

            // Refreshes the AR toggle on every enable, because tenant limits or the element count
            // may have changed while the bar was inactive.
            UpdateViewARButtonState();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkSpace);
            EventManager.StopListening("WorkshopThumbnailsLoaded", OnJigFinishedWorkshopLoad);
            
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            EventManager.StopListening("EffectChangedOnJig", OnEffectChanged);
            EventManager.StopListening("PreviewEffectsChanged", OnPreviewEffectsChanged);

            EventManager.StopListening(Events.ModelLoaded, OnModelLoaded);
            EventManager.StopListening("ObjectDeleted", OnObjectDeleted);
        }

        public void ToggleViewInARButton(bool isOn, bool invokeAction = true)
        {
            // invokeAction true sets isOn and lets the change handlers run; false changes only the
            // visual state.
            if (invokeAction)
            {
                _viewInARToggle.isOn = isOn;
            }
            else
            {
                _viewInARToggle.SetIsOnWithoutNotify(isOn);
            }
        }

        private void UpdateViewARButtonState()
        {
            // Being over the jig limit takes priority and disables the AR toggle whether or not
            // there are elements.
            if (JigSingleton<AccountManager>.Instance.CurrentTenant != null && JigSingleton<AccountManager>.Instance.CurrentTenant.OverLimitWarning.IsOverJigLimit)
            {
                _viewInARToggle.interactable = false;
                string tooltip = JigSingleton<AccountManager>.Instance.CurrentTenant.OverLimitWarning.LimitedJigsTooltip;
                _viewARToolTip.SetText(tooltip, "");
            }
            else
            {
                // If JigElements is null, the lifted comparison gives false, so the toggle is
                // disabled along with the zero-element case.
                bool interactable = JigSingleton<ElementManager>.Instance != null && JigSingleton<ElementManager>.Instance.JigElements?.Count > 0;
                _viewInARToggle.interactable = interactable;
                _viewARToolTip.SetText("View Jig", "");
            }
        }

        public void OnEnteringWorkspace(object target, object data)
        {
            // Each workspace entry starts with effects preview off, and the staff toggle is shown
            // only for staff accounts.
            _previewEffectsToggle.isOn = false;
            _staffToggle.gameObject.SetActive(JigSingleton<AccountManager>.Instance.IsQuanoRenStaff);
            UpdateViewARButtonState();
        }

        private void OnExitingWorkSpace(object arg0, object arg1)
        {
            // Leaving the workspace resets the staff panel, closes the add-asset and view menus
            // without firing their toggle handlers, and stops any replace operation.
            _staffToggle.IsOn = false;
            _staffPanel.SetActive(false);

            _addAssetToggle.SetIsOnWithoutNotify(false);
            _addAssetPanelController.SetVisible(false);

            _viewInARToggle.SetIsOnWithoutNotify(false);
            _viewJigMenuController.SetVisible(false);
            
            JigSingleton<GameManager>.Instance.StopReplacing();
        }

        private void OnJigFinishedWorkshopLoad(object arg0, object arg1)
        {
            // Runs without the IsJigLoaded check that the other handlers below apply.
            UpdatePreviewEffectsInteractability();
        }

        private void OnStageChanged(object arg0, object arg1)
        {
            if (JigSingleton<GameManager>.Instance.IsJigLoaded)
            {
                UpdatePreviewEffectsInteractability();
            }
        }

        private void OnEffectChanged(object arg0, object arg1)
        {
            if (JigSingleton<GameManager>.Instance.IsJigLoaded)
            {
                UpdatePreviewEffectsInteractability();
            }
        }

        private void OnModelLoaded(object arg0, object arg1)
        {
            if (JigSingleton<GameManager>.Instance.IsJigLoaded)
            {
                UpdatePreviewEffectsInteractability();
            }
            // The AR state is refreshed even when no jig is loaded, unlike OnObjectDeleted, which
            // refreshes it only inside the check.
            UpdateViewARButtonState();
        }

        private void OnObjectDeleted(object arg0, object arg1)
        {
            if (JigSingleton<GameManager>.Instance.IsJigLoaded)
            {
                UpdatePreviewEffectsInteractability();
                UpdateViewARButtonState();
            }
        }

        private void UpdatePreviewEffectsInteractability()
        {
            // The preview toggle is usable only when the current stage has effects.
            _previewEffectsToggle.interactable = JigSingleton<StageManager>.Instance.DoesCurrentStageHaveEffects();

            // The effects hint appears only when preview is possible, the jig is loaded for
            // editing and the app is in the Edit view.
            if (_previewEffectsToggle.interactable && JigSingleton<GameManager>.Instance.IsJigLoadedForEditing && JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.Edit)
            {
                JigSingleton<HintManager>.Instance.Show("effectsPreview");
            }
        }

        private void OnPreviewEffectsChanged(object previewEffects, object arg1)
        {
            // The event payload must be a boxed bool; any other type makes this cast throw. The
            // toggle is set without notify so it is not raised again.
            _previewEffectsToggle.SetIsOnWithoutNotify((bool)previewEffects);
        }
        #endregion
    }
}
