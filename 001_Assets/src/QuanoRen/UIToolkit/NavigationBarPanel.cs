using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.Core.FileImport;
using QuanoRen.Core.Helpers;
using QuanoRen.JigElements;
using QuanoRen.Library;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using Device = UnityEngine.Device;
using DisplayStyle = UnityEngine.UIElements.DisplayStyle;
using Easing = UnityEngine.UIElements.Experimental.Easing;
using Input = UnityEngine.Input;
using Object = UnityEngine.Object;
using PlayerPrefs = UnityEngine.PlayerPrefs;
using TextElement = QuanoRen.JigElements.TextElement;
using Toggle = UnityEngine.UIElements.Toggle;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// The workshop navigation bar drawn in UI Toolkit.
    ///
    /// It slides in from the left edge when shown. Its buttons open the workshop's
    /// menus and panels, and this class decides when those show and hide.
    ///
    /// The rest of the workshop asks this controller where its buttons are, through
    /// stand-in game objects that hints and tutorials can aim at.
    /// </summary>
    public class NavigationBarPanel : JigPanel
    {
        /// <summary>
        /// Exactly one of these four classes is on the camera button at a time, chosen from the
        /// orbit's current view in UpdateCameraIcon, so the style sheet can pick the icon.
        /// </summary>
        private const string USS_CAMERA_PERSPECTIVE = "navigation-bar__button--camera-perspective";
        private const string USS_CAMERA_FRONT = "navigation-bar__button--camera-front";
        private const string USS_CAMERA_SIDE = "navigation-bar__button--camera-side";
        private const string USS_CAMERA_TOP = "navigation-bar__button--camera-top";
        /// <summary>
        /// Drawn greyed out while the toggle stays pressable, because a press on a disabled View
        /// Jig toggle still has to show the explanation hint.
        /// </summary>
        private const string USS_DRAWN_DISABLED = "navigation-bar__button--unavailable";

        private JigIconButton _homeButton;
        private JigToggleButton _settingsToggle;
        private JigIconButton _saveButton;
        private JigToggleButton _addToggle;
        private JigToggleButton _viewJigToggle;
        private JigToggleButton _elementTreeToggle;
        private JigToggleButton _effectsToggle;
        private JigIconButton _cameraButton;
        private JigIconButton _undoButton;
        private JigIconButton _redoButton;
        private JigToggleButton _helpToggle;
        /// <summary>
        /// Shown while the stored "WorkshopHelpPanelSeen" preference is zero or missing, and hidden
        /// for good once help is used.
        /// </summary>
        private VisualElement _helpBadge;
        /// <summary>
        /// Hidden until entering the workspace, where it is shown only for staff accounts.
        /// </summary>
        private JigToggleButton _staffToggle;

        /// <summary>
        /// Created on the first tooltip that actually shows, then reused for every later one.
        /// </summary>
        private TooltipPanelController _tooltip;
        /// <summary>
        /// The delayed show scheduled on pointer enter. It is paused and replaced on each new
        /// enter, so only the most recent hover can show a tooltip.
        /// </summary>
        private IVisualElementScheduledItem _pendingTooltip;

        private const string VIEW_JIG_TOOLTIP = "View Jig";
        /// <summary>
        /// Milliseconds a pointer must rest on a button before its tooltip appears.
        /// </summary>
        private const long TOOLTIP_DELAY_MS = 300;
        private const string UNDO_SHORTCUT = "Ctrl+Z";
        private const string REDO_SHORTCUT = "Ctrl+Y";
        /// <summary>
        /// Read lazily by the View Jig tooltip, so it follows the over-limit text set in
        /// UpdateViewJigButtonState.
        /// </summary>
        private string _viewJigTooltip = VIEW_JIG_TOOLTIP;
        private string _cameraTooltip = "Camera angle";
        private string _cameraShortcut = "P";
        /// <summary>
        /// Cached once found on the main camera. The view-changed subscription is added only when
        /// this goes from null to found.
        /// </summary>
        private bl_CameraOrbit _cameraOrbit;

        private readonly TextureUploadPopupController _textureUploadPopupPrefab;
        /// <summary>
        /// Set when the image or video upload popup is created. While it is non-null, the
        /// Image/Video row opens no second popup.
        /// </summary>
        private TextureUploadPopupController _textureUploadPopup;

        private JigArrowMenu _addMenu;
        private JigArrowMenuItem _importCadItem;
        private JigArrowMenuItem _libraryItem;
        private JigArrowMenuItem _imageVideoItem;
        private JigArrowMenuItem _textItem;
        private JigArrowMenuItem _saveModelItem;
        private JigArrowMenuItem _replaceModelItem;
        private JigArrowMenu _viewJigMenu;
        private JigArrowMenuItem _previewItem;
        private JigArrowMenuItem _viewInARItem;
        private JigArrowMenuItem _openInBrowserItem;
        private JigArrowMenuItem _openInVisionProItem;
        private JigArrowMenu _helpMenu;
        private JigArrowMenuItem _keyboardShortcutsItem;
        private JigArrowMenuItem _helpCenterItem;
        private JigArrowMenuItem _tutorialsItem;
        private JigArrowMenuItem _whatsNewItem;
        private JigArrowMenuItem _contactUsItem;

        /// <summary>
        /// Computed by UpdateAddMenuForSelection. The rows stay clickable while dimmed, and these
        /// flags decide whether a click does the work or explains why not.
        /// </summary>
        private bool _canSaveModel;
        private bool _canReplaceModel;

        private const string USS_CARD_SHOWN = "navigation-bar__card--shown";
        private const string USS_EXPLODE_CENTRE = "navigation-bar__card--explode-centre";
        private const string USS_EXPLODE_AXIS = "navigation-bar__card--explode-axis";
        private const string USS_EXPLODE_GRID = "navigation-bar__card--explode-grid";

        // Gap between the menu and the card that opens beside it.
        private const float CARD_GAP = 8f;
        /// <summary>
        /// Fraction of the slider's high value the explode slider is reset to. With a high value of
        /// 10 the reset puts it at 5.
        /// </summary>
        private const float EXPLODE_DEFAULT_NORMALIZED = 0.5f;

        private JigArrowMenu _staffMenu;
        private JigArrowMenuItem _explodeItem;
        private JigArrowMenuItem _accountStorageItem;
        private JigArrowMenuItem _imageLimitItem;
        private JigArrowMenuItem _parentItem;

        private VisualElement _explodeCard;
        private JigSwitch _explodeCentreSwitch;
        private JigSwitch _explodeAxisSwitch;
        private JigSwitch _explodeAxisXSwitch;
        private JigSwitch _explodeAxisYSwitch;
        private JigSwitch _explodeAxisZSwitch;
        private JigSwitch _explodeGridSwitch;
        private JigSlider _explodeSlider;

        private VisualElement _accountCard;
        private JigSwitch _useTestStorageSwitch;
        private JigTextField _storageLimitField;
        private JigTextField _storageUsedField;

        private VisualElement _imageLimitCard;
        private JigTextField _imageLimitField;

        /// <summary>
        /// Explode effects started from the staff card, one per element. An element whose reset
        /// finishes is removed only if its entry still holds that same effect.
        /// </summary>
        private readonly Dictionary<JigElement, ExplodeEffect> _explodeEffects = new();

        private const int SLIDE_DURATION_MS = 300;
        private const string USS_IPHONE = "navigation-bar--iphone";
        private const string USS_DESKTOP = "navigation-bar--desktop";
        private const string USS_CORNER_MARGIN = "navigation-bar--corner-margin";

        /// <summary>
        /// The visible strip of the bar. Its right edge anchors the menus and cards, and its
        /// translate carries the slide.
        /// </summary>
        private readonly VisualElement _barGlow;

        /// <summary>
        /// The one menu opened through ShowMenu and the toggle that owns it. The staff menu is
        /// opened directly and is never recorded here.
        /// </summary>
        private JigArrowMenu _shownMenu;
        private JigToggleButton _shownMenuOwner;
        /// <summary>
        /// Runs HideOnPressElsewhere on every scheduler tick while resumed. It is resumed when a
        /// menu opens or the disabled hint shows, and pauses itself when neither is left.
        /// </summary>
        private readonly IVisualElementScheduledItem _pressWatch;
        private ValueAnimation<float> _slideAnimation;

        #region Buttons

        /// <summary>
        /// Each lookup goes through Require, so one missing element clears _controlsReady, and the
        /// constructor stops before wiring anything.
        /// </summary>
        private void QueryButtons()
        {
            _homeButton = Require<JigIconButton>("HomeButton");
            _settingsToggle = Require<JigToggleButton>("SettingsToggle");
            _saveButton = Require<JigIconButton>("SaveButton");
            _addToggle = Require<JigToggleButton>("AddToggle");
            _viewJigToggle = Require<JigToggleButton>("ViewJigToggle");
            _elementTreeToggle = Require<JigToggleButton>("ElementTreeToggle");
            _effectsToggle = Require<JigToggleButton>("EffectsToggle");
            _cameraButton = Require<JigIconButton>("CameraButton");
            _undoButton = Require<JigIconButton>("UndoButton");
            _redoButton = Require<JigIconButton>("RedoButton");
            _helpToggle = Require<JigToggleButton>("HelpToggle");
            _helpBadge = Require<VisualElement>("HelpBadge");
            _staffToggle = Require<JigToggleButton>("StaffToggle");
        }

        private void RegisterButtons()
        {
            // Wrapped in a lambda so the click calls the method with its default argument and the
            // confirmation popup is offered.
            _homeButton.clicked += () => OnHomeButtonClicked();
            _saveButton.clicked += OnSaveButtonClicked;
            _cameraButton.clicked += OnCameraButtonClicked;
            _undoButton.clicked += OnUndoButtonClicked;
            _redoButton.clicked += OnRedoButtonClicked;
            // Runs alongside the toggle's own handler, on every click whether the menu opens or
            // closes.
            _helpToggle.clicked += () => JigAnalytics.LogHelpButtonClicked("workshop");

            // Exclusive toggles join _exclusiveToggles. Switching one on switches the rest off
            // before its own handler runs.
            RegisterToggle(_settingsToggle, OnJigSettingsToggleChanged, exclusive: true);
            RegisterToggle(_addToggle, OnAddToggleChanged, exclusive: true);
            RegisterToggle(_viewJigToggle, OnViewJigToggleChanged, exclusive: true);
            RegisterToggle(_helpToggle, OnHelpToggleChanged, exclusive: true);
            RegisterToggle(_staffToggle, OnStaffToggleChanged, exclusive: true);
            RegisterToggle(_elementTreeToggle, OnElementTreeToggleChanged, exclusive: false);
            // Not exclusive, so the effects preview can stay on while a menu is open.
            RegisterToggle(_effectsToggle, value => GameManager.ShowEffects = value, exclusive: false);

            // Registered in the trickle-down phase, so it sees the press before the toggle handles
            // it and can stop it from switching on.
            _viewJigToggle.RegisterCallback<PointerDownEvent>(OnViewJigPointerDown, TrickleDown.TrickleDown);

            // Starts hidden and with undo and redo off. OnEnteringWorkspace and Show set the real
            // state later.
            SetDisplayed(_staffToggle, false);
            SetUndoRedoEnabled(false, false);
        }

        // A disabled toggle never switches on: the press is stopped and the reason is shown.
        private void OnViewJigPointerDown(PointerDownEvent evt)
        {
            // An enabled toggle handles the press normally.
            if (!_viewJigDisabled)
            {
                return;
            }

            HideTooltip();
            ShowARDisabledHint();
            // Stops the toggle and any other handler on this element from reacting, so it stays
            // off.
            evt.StopImmediatePropagation();
        }

        /// <summary>
        /// Each handler refreshes only the part of the bar its event affects.
        /// </summary>
        private void SubscribeToAppEvents()
        {
            EventManager.StartListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            // Refreshes on any history change, so the buttons follow the stacks after every edit,
            // undo or redo.
            EventManager.StartListening("HistoryChanged", (_, _) => UpdateUndoRedoButtons());
            EventManager.StartListening("WorkshopThumbnailsLoaded", (_, _) => UpdatePreviewEffectsInteractability());
            EventManager.StartListening(Events.StageChanged, (_, _) => UpdatePreviewEffectsIfJigLoaded());
            EventManager.StartListening("EffectChangedOnJig", (_, _) => UpdatePreviewEffectsIfJigLoaded());
            // The event data must be a boxed bool, or the cast throws. The toggle follows the new
            // value without firing its handler back into GameManager.
            EventManager.StartListening("PreviewEffectsChanged", (previewEffects, _) => SetSelected(_effectsToggle, (bool)previewEffects, notify: false));
            EventManager.StartListening(Events.ModelLoaded, OnModelLoaded);
            EventManager.StartListening("ObjectDeleted", OnObjectDeleted);
            // Rotation can change the safe area, so the left padding and corner margin are
            // recomputed.
            EventManager.StartListening(Events.DeviceOrientationChanged, (_, _) => ApplySafeArea());
        }

        /// <summary>
        /// Demo sessions always leave without asking. Otherwise the member chooses between leaving
        /// without saving and saving, and either button ends in leaving the workspace.
        /// </summary>
        public void OnHomeButtonClicked(bool skipConfirmationPopup = false)
        {
            if (ServerManager.Instance.IsDemo)
            {
                skipConfirmationPopup = true;
            }

            if (skipConfirmationPopup)
            {
                GameManager.Instance.ExitWorkspace();
                return;
            }

            UIManager.Instance.ShowPopup("Do you want to save your changes?", "Any unsaved work will be lost",
                PopupType.None, true,
                PopupButton.Secondary("Don't save",
                    () => GameManager.Instance.ExitWorkspace(), true),
                PopupButton.Primary("Save",
                    () => GameManager.Instance.SaveAndQuit(), true)
            );
        }

        /// <summary>
        /// Switching the toggle off with notify runs OnJigSettingsToggleChanged, which hides the
        /// panel, so the toggle and panel stay in step.
        /// </summary>
        public void HideJigSettingsPanel()
        {
            if (UIController.Instance.MainCanvasController.JigSettings.IsVisible)
            {
                SetSelected(_settingsToggle, false, notify: true);
            }
        }

        /// <summary>
        /// With invokeAction false, only the toggle's look changes and neither the menu nor the AR
        /// view is touched.
        /// </summary>
        public void ToggleViewInARButton(bool isOn, bool invokeAction = true)
        {
            SetSelected(_viewJigToggle, isOn, notify: invokeAction);
        }

        public void SetElementTreeSelectedWithoutNotify(bool isOn)
        {
            SetSelected(_elementTreeToggle, isOn, notify: false);
        }

        /// <summary>
        /// Opening the settings hides the element tree first, since both use the same space. Either
        /// way, the post-save info hint is dismissed.
        /// </summary>
        private void OnJigSettingsToggleChanged(bool isOn)
        {
            var settings = UIController.Instance.MainCanvasController.JigSettings;

            if (isOn)
            {
                HideElementTree();
                settings.Show();
            }
            else
            {
                settings.Hide();
            }

            if (HintManager.Instance != null)
            {
                HintManager.Instance.Hide("postSaveJigInfo", overrideTimer: true);
            }
        }

        /// <summary>
        /// The offline demo refuses to save. Otherwise the format-version check runs first, and the
        /// save starts from its callback with the answer it returns.
        /// </summary>
        internal void OnSaveButtonClicked()
        {
            if (ServerManager.Instance.IsOfflineDemo)
            {
                DemoManager.ShowFeatureDisabledPopup();
                return;
            }

            GameManager.Instance.CheckBeforeUpdatingFormatVersion(updateFormatVersion =>
            {
                // Read before the save starts, so it reflects whether this Jig was saved before
                // this save.
                var newJig = !DataManager.Instance.JigHasBeenSavedOnce();
                GameManager.Instance.StartCoroutine(ServerManager.Instance.SaveJig(
                    saveAs: false, newName: "",
                    callback: _ => GameManager.ShowPostSaveHints(),
                    updateFormatVersion:updateFormatVersion));

                // The performance panel opens only for the first save of a Jig whose metadata
                // allows it.
                if (DataManager.JigMetaData.CanMovo && newJig)
                {
                    UIController.Instance.MainCanvasController.PerformancePanelController.Show(true);
                }
            });
        }

        // On a desktop the toggle opens and closes the View Jig menu. On a device it
        // switches the AR view on or off.
        private void OnViewJigToggleChanged(bool isOn)
        {
            if (isOn && _viewJigDisabled)
            {
                // A disabled toggle stays off and explains why.
                SetSelected(_viewJigToggle, false, notify: false);
                HideTooltip();
                ShowARDisabledHint();
                return;
            }

            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                SetMenuShown(_viewJigMenu, _viewJigToggle, isOn);
                return;
            }

            // The toggle already matches the AR state, so nothing happens. Without this check, a
            // toggle set to match the state would call ViewInAR and switch the view back.
            if (isOn == GameManager.Instance.IsAR)
            {
                return;
            }
            // Called both to enter and to leave AR. Only entering is logged.
            ARManager.Instance.ViewInAR("Workshop");
            if (isOn)
            {
                JigAnalytics.ViewInARButtonClicked(true);
            }
        }

        private void OnElementTreeToggleChanged(bool isOn)
        {
            if (isOn)
            {
                // The two panels share the same space, so opening one closes the other.
                HideJigSettingsPanel();
            }

            // The panel slides in or out, and the log records the model count and submesh count at
            // that moment.
            UIController.Instance.MainCanvasController.WorkspaceController.
                SetElementTreePanelVisibility(isOn, doTransition: true);
            JigAnalytics.LogObjectListPanelVisibilityChanged(isOn ? "shown" : "hidden",
                DataManager.Instance.JigData.JigModelData.Models.Count,
                DataManager.Instance.JigData.JigModelData.GetSubmeshCount());
        }

        /// <summary>
        /// Only acts when the tree is showing, so the hide transition is not started on a panel
        /// that is already hidden.
        /// </summary>
        private void HideElementTree()
        {
            var workspace = UIController.Instance.MainCanvasController.WorkspaceController;
            if (workspace.ElementTreeEnabled)
            {
                workspace.SetElementTreePanelVisibility(false, doTransition: true);
            }
        }

        /// <summary>
        /// The icon and tooltip update on their own, through the view-changed event subscribed in
        /// TryGetCameraOrbit.
        /// </summary>
        private void OnCameraButtonClicked()
        {
            if (!TryGetCameraOrbit(out var orbit))
            {
                return;
            }

            orbit.SwitchViews();
            JigAnalytics.LogCameraAngleButtonClicked();
        }

        /// <summary>
        /// Dismisses the undo/redo hint for good, overriding its timer, before stepping back.
        /// </summary>
        internal void OnUndoButtonClicked()
        {
            HintManager.Instance.Hide("undoredo", overrideTimer: true);
            HistoryManager.Instance.Undo();
            JigAnalytics.LogUndoButtonClicked();
        }

        internal void OnRedoButtonClicked()
        {
            HistoryManager.Instance.Redo();
            JigAnalytics.LogRedoButtonClicked();
        }

        // Using help dismisses the first-run badge for good, and toggles the menu.
        private void OnHelpToggleChanged(bool isOn)
        {
            // Runs both on opening and closing, so even a click that closes the menu marks help as
            // seen.
            PlayerPrefs.SetInt("WorkshopHelpPanelSeen", 1);
            SetHelpBadgeVisible(false);
            SetMenuShown(_helpMenu, _helpToggle, isOn);
        }

        // Shown until the member has opened help once.
        private void SetHelpBadgeVisible(bool visible)
        {
            SetDisplayed(_helpBadge, visible);
        }

        #endregion

        /// <summary>
        /// Undo needs at least two entries on the undo stack, so a stack holding one entry leaves
        /// undo off. Redo needs just one. Example: undo 1 and redo 0 disables both, and undo 3 and
        /// redo 2 enables both.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            var history = HistoryManager.Instance;
            if (history == null)
            {
                return;
            }

            SetUndoRedoEnabled(history.UndoStack.Count > 1, history.RedoStack.Count > 0);
        }

        /// <summary>
        /// Each button is changed only when its state actually differs.
        /// </summary>
        private void SetUndoRedoEnabled(bool undo, bool redo)
        {
            if (_undoButton.enabledSelf != undo)
            {
                _undoButton.SetEnabled(undo);
            }

            if (_redoButton.enabledSelf != redo)
            {
                _redoButton.SetEnabled(redo);
            }
        }

        /// <summary>
        /// Explains why the Jig cannot be viewed.
        /// </summary>
        private void ShowARDisabledHint()
        {
            // Over the Jig limit, the hint shows the tenant's limit text. In every other case it
            // shows with empty title and text.
            if (AccountManager.Instance.CurrentTenant != null
                && AccountManager.Instance.CurrentTenant.OverLimitWarning.IsOverJigLimit)
            {
                HintManager.Instance.Show("arDisabled", 0f, false, 0f,
                    "Viewing disabled", AccountManager.Instance.CurrentTenant.OverLimitWarning.LimitedJigsTooltip);
            }
            else
            {
                HintManager.Instance.Show("arDisabled", 0f, false, 0f, "", "");
            }

            // Starts the press watch so a press elsewhere can dismiss the hint.
            _pressWatch.Resume();
        }

        private static bool IsARDisabledHintOn
        {
            get { return HintManager.Instance != null && HintManager.Instance.IsOn("arDisabled"); }
        }

        /// <summary>
        /// Skips outside a loaded Jig. A press on the disabled toggle leaves the hint up, because
        /// that press shows it again anyway. Any other press hides it, without overriding its
        /// timer.
        /// </summary>
        private void HideARDisabledHintUnlessOn(Vector2 clickPoint)
        {
            if (HintManager.Instance == null || GameManager.Instance == null
                                             || !GameManager.Instance.JigLoaded())
            {
                return;
            }

            if (!_viewJigDisabled || !_viewJigToggle.worldBound.Contains(clickPoint))
            {
                HintManager.Instance.Hide("arDisabled", overrideTimer: false);
            }
        }

        // Viewing is disabled when the account is over its Jig limit or the Jig has nothing in it.
        private void UpdateViewJigButtonState()
        {
            // The over-limit case wins, and swaps the tooltip for the tenant's limit text even
            // when the Jig has elements.
            var tenant = AccountManager.Instance.CurrentTenant;
            if (tenant != null && tenant.OverLimitWarning.IsOverJigLimit)
            {
                _viewJigTooltip = tenant.OverLimitWarning.LimitedJigsTooltip;
                SetViewJigDisabled(true);
                return;
            }

            // A null manager or null element list counts as empty. For example, a Jig with 0
            // elements gets the default tooltip and a disabled toggle.
            var hasElements = ElementManager.Instance != null
                              && ElementManager.Instance.JigElements?.Count > 0;
            _viewJigTooltip = VIEW_JIG_TOOLTIP;
            SetViewJigDisabled(!hasElements);
        }

        /// <summary>
        /// Only sets the flag and the class. The toggle itself stays enabled so presses still reach
        /// OnViewJigPointerDown.
        /// </summary>
        private void SetViewJigDisabled(bool disabled)
        {
            _viewJigDisabled = disabled;
            _viewJigToggle.EnableInClassList(USS_DRAWN_DISABLED, disabled);
        }

        private void UpdatePreviewEffectsIfJigLoaded()
        {
            if (GameManager.Instance.IsJigLoaded)
            {
                UpdatePreviewEffectsInteractability();
            }
        }

        /// <summary>
        /// The effects toggle is enabled only when the current stage has effects. The hint about it
        /// shows only while the Jig is loaded for editing and the app is in the edit view.
        /// </summary>
        private void UpdatePreviewEffectsInteractability()
        {
            var hasEffects = StageManager.Instance.DoesCurrentStageHaveEffects();
            _effectsToggle.SetEnabled(hasEffects);

            if (hasEffects
                && GameManager.Instance.IsJigLoadedForEditing
                && GameManager.Instance.CurrentView == GameManager.AppView.Edit)
            {
                HintManager.Instance.Show("effectsPreview", 0f, false, 0f, "", "");
            }
        }

        // The camera button's icon and tooltip follow the current view.
        private void UpdateCameraIcon()
        {
            if (!TryGetCameraOrbit(out var orbit))
            {
                return;
            }

            // An unknown view clears all four classes and keeps the previous tooltip, through the
            // default arm of SetCameraTooltip.
            var view = orbit.CurrentView;
            _cameraButton.EnableInClassList(USS_CAMERA_PERSPECTIVE, view == bl_CameraOrbit.CameraView.Perspective);
            _cameraButton.EnableInClassList(USS_CAMERA_FRONT, view == bl_CameraOrbit.CameraView.OrthoFront);
            _cameraButton.EnableInClassList(USS_CAMERA_SIDE, view == bl_CameraOrbit.CameraView.OrthoRight);
            _cameraButton.EnableInClassList(USS_CAMERA_TOP, view == bl_CameraOrbit.CameraView.OrthoTop);
            SetCameraTooltip(view);
        }

        // The orbit is looked up on the main camera once, and the icon then follows its view changes.
        private bool TryGetCameraOrbit(out bl_CameraOrbit cameraOrbit)
        {
            // The lookup runs only while nothing is cached and a main camera exists. A camera
            // without the component leaves it null, so the next call tries again.
            if (_cameraOrbit == null
                && GameManager.Instance != null
                && GameManager.Instance.MainCamera != null
                && GameManager.Instance.MainCamera.TryGetComponent(out _cameraOrbit))
            {
                _cameraOrbit.OnCameraViewChanged += UpdateCameraIcon;
            }

            cameraOrbit = _cameraOrbit;
            return cameraOrbit != null;
        }

        /// <summary>
        /// Effects preview is switched off with notify, so GameManager.ShowEffects is reset too.
        /// Then the staff button, view button and camera icon are set for the new workspace.
        /// </summary>
        private void OnEnteringWorkspace(object target, object data)
        {
            SetSelected(_effectsToggle, false, notify: true);
            SetDisplayed(_staffToggle, AccountManager.Instance.IsQuanoRenStaff);
            UpdateViewJigButtonState();
            UpdateCameraIcon();
        }

        private void OnExitingWorkspace(object target, object data)
        {
            // The staff toggle goes off with notify so its handler hides the staff menu. The other
            // two toggles go off silently, and their menus are closed at once with no transition.
            SetSelected(_staffToggle, false, notify: true);
            SetSelected(_addToggle, false, notify: false);
            HideMenu(_addMenu, immediate: true);
            SetSelected(_viewJigToggle, false, notify: false);
            HideMenu(_viewJigMenu, immediate: true);
            GameManager.Instance.StopReplacing();
        }

        private void OnModelLoaded(object target, object data)
        {
            UpdatePreviewEffectsIfJigLoaded();
            UpdateViewJigButtonState();
        }

        /// <summary>
        /// Deletions outside a loaded Jig are ignored. Otherwise removing the last element can
        /// disable viewing, and removing effects can disable the effects toggle.
        /// </summary>
        private void OnObjectDeleted(object target, object data)
        {
            if (!GameManager.Instance.IsJigLoaded)
            {
                return;
            }

            UpdatePreviewEffectsInteractability();
            UpdateViewJigButtonState();
        }

        /// <summary>
        /// A stand-in game object that follows the View Jig toggle, for hints and
        /// tutorials to aim at. Clicking it switches the toggle on.
        /// </summary>
        public GameObject ViewInARButton
        {
            // The click action switches the toggle on with notify, so a tutorial click acts like a
            // real one.
            get { return StandIn(ref _viewJigStandIn, "ViewJigToggle", _viewJigToggle, () => SetSelected(_viewJigToggle, true)); }
        }

        public GameObject AddAssetButton
        {
            get { return StandIn(ref _addStandIn, "AddToggle", _addToggle, () => SetSelected(_addToggle, true)); }
        }

        public GameObject PreviewJigButton
        {
            get
            {
                return StandIn(ref _previewStandIn, "PreviewItem", _previewItem, _previewItem.Choose);
            }
        }

        /// <summary>
        /// Follows only the row's icon and has no click action.
        /// </summary>
        public GameObject PreviewJigButtonIcon
        {
            get { return StandIn(ref _previewIconStandIn, "PreviewItemIcon", _previewItem.IconElement); }
        }

        public GameObject DesktopARButton
        {
            get { return StandIn(ref _viewInARStandIn, "ViewInARItem", _viewInARItem, _viewInARItem.Choose); }
        }

        public GameObject DesktopARButtonIcon
        {
            get { return StandIn(ref _viewInARIconStandIn, "ViewInARItemIcon", _viewInARItem.IconElement); }
        }

        public GameObject LibraryButton
        {
            get { return StandIn(ref _libraryStandIn, "LibraryItem", _libraryItem, _libraryItem.Choose); }
        }

        public GameObject LibraryIcon
        {
            get { return StandIn(ref _libraryIconStandIn, "LibraryItemIcon", _libraryItem.IconElement); }
        }

        /// <summary>
        /// Hints point at the controls they talk about through stand-ins. The ones
        /// the bar's own hints need are created here, when the bar is shown, so a
        /// hint that shows straight away has a target.
        /// </summary>
        private void EnsureStandIns()
        {
            if (HintManager.Instance == null)
            {
                return;
            }

            SetHintTarget("arDisabled", ViewInARButton);
            SetHintTarget("jigInfo", StandIn(ref _settingsStandIn, "SettingsToggle", _settingsToggle));
            SetHintTarget("effectsPreview", StandIn(ref _effectsStandIn, "EffectsToggle", _effectsToggle));
        }

        private static void SetHintTarget(string hintTag, GameObject target)
        {
            if (target != null)
            {
                HintManager.Instance.SetTarget(hintTag, target);
            }
        }

        private GameObject StandIn(ref UIToolkitStandIn standIn, string name, VisualElement target, Action click = null)
        {
            if (standIn != null)
            {
                return standIn.gameObject;
            }

            // Built under the main canvas, once, the first time it is asked for.
            var parent = GetStandInParent();
            if (parent == null)
            {
                return null;
            }

            standIn = UIToolkitStandIn.Create(name, target, parent, click);

            return standIn.gameObject;
        }

        private Transform GetStandInParent()
        {
            if (_standInParent != null)
            {
                return _standInParent;
            }

            if (UIController.Instance == null || UIController.Instance.MainCanvasController == null)
            {
                return null;
            }

            var host = new GameObject("NavigationBar stand-ins (UI Toolkit)", typeof(RectTransform));
            host.transform.SetParent(UIController.Instance.MainCanvasController.transform, false);
            host.transform.SetAsFirstSibling();
            _standInParent = host.transform;

            return _standInParent;
        }

        private Transform _standInParent;
        private UIToolkitStandIn _viewJigStandIn;
        private UIToolkitStandIn _addStandIn;
        private UIToolkitStandIn _settingsStandIn;
        private UIToolkitStandIn _effectsStandIn;
        private UIToolkitStandIn _previewStandIn;
        private UIToolkitStandIn _previewIconStandIn;
        private UIToolkitStandIn _viewInARStandIn;
        private UIToolkitStandIn _viewInARIconStandIn;
        private UIToolkitStandIn _libraryStandIn;
        private UIToolkitStandIn _libraryIconStandIn;
        private UIToolkitStandIn _saveModelStandIn;

        #region Tooltips

        /// <summary>
        /// Tooltips are registered only on a desktop. On other devices, or without a GameManager,
        /// no button gets one.
        /// </summary>
        private void RegisterTooltips()
        {
            if (GameManager.Instance == null || GameManager.Instance.CurrentDevice != DeviceCategory.Desktop)
            {
                return;
            }

            AddTooltip(_homeButton, () => ("Home", ""));
            AddTooltip(_settingsToggle, () => ("Jig info", ""));
            AddTooltip(_saveButton, () => ("Save", ""));
            AddTooltip(_addToggle, () => ("Add content", ""));
            // Lambdas are read when the tooltip shows, so the camera and View Jig texts reflect
            // their latest values.
            AddTooltip(_viewJigToggle, () => (_viewJigTooltip, ""));
            AddTooltip(_elementTreeToggle, () => ("Object list", ""));
            AddTooltip(_effectsToggle, () => ("Show spin effects", ""));
            AddTooltip(_cameraButton, () => (_cameraTooltip, _cameraShortcut));
            AddTooltip(_undoButton, () => ("Undo", UNDO_SHORTCUT));
            AddTooltip(_redoButton, () => ("Redo", REDO_SHORTCUT));
            AddTooltip(_helpToggle, () => ("Help", ""));
        }

        // Hovering a button schedules the tooltip after a delay; leaving the button or
        // pressing it hides the tooltip and cancels a pending one.
        private void AddTooltip(VisualElement element, Func<(string label, string shortcut)> content)
        {
            element.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Pausing the previous pending item stops moving quickly between buttons from
                // showing a stale tooltip.
                _pendingTooltip?.Pause();
                _pendingTooltip = schedule.Execute(() => ShowTooltip(content()))
                    .StartingIn(TOOLTIP_DELAY_MS);
            });

            element.RegisterCallback<PointerLeaveEvent>(_ => HideTooltip());

            element.RegisterCallback<PointerDownEvent>(_ => HideTooltip(), TrickleDown.TrickleDown);
        }

        private void ShowTooltip((string label, string shortcut) content)
        {
            // A tooltip is dropped when the bar is hidden, the left mouse button is held, or the
            // label is empty.
            if (!IsShown || Input.GetMouseButton(0) || string.IsNullOrEmpty(content.label))
            {
                return;
            }

            if (_tooltip == null)
            {
                _tooltip = TooltipPanelController.Create();
            }

            // Placed at the mouse's screen position when it finally shows, not where the pointer
            // entered.
            _tooltip.Show(Input.mousePosition, content.label, content.shortcut);
        }

        private void HideTooltip()
        {
            // Clearing the field also lets the next enter start fresh.
            _pendingTooltip?.Pause();
            _pendingTooltip = null;

            if (_tooltip != null)
            {
                _tooltip.Hide();
            }
        }

        // The camera views share one button, whose name and shortcut follow the view.
        private void SetCameraTooltip(bl_CameraOrbit.CameraView view)
        {
            (_cameraTooltip, _cameraShortcut) = view switch
            {
                bl_CameraOrbit.CameraView.Perspective => ("Perspective", "1"),
                bl_CameraOrbit.CameraView.OrthoFront => ("Front view", "4"),
                bl_CameraOrbit.CameraView.OrthoRight => ("Side view", "3"),
                bl_CameraOrbit.CameraView.OrthoTop => ("Top view", "2"),
                _ => (_cameraTooltip, _cameraShortcut),
            };
        }

        #endregion

        #region Menus

        /// <summary>
        /// These rows are required like the buttons. Any missing one stops the constructor before
        /// wiring.
        /// </summary>
        private void QueryMenus()
        {
            _addMenu = Require<JigArrowMenu>("AddMenu");
            _importCadItem = Require<JigArrowMenuItem>("ImportCadItem");
            _libraryItem = Require<JigArrowMenuItem>("LibraryItem");
            _imageVideoItem = Require<JigArrowMenuItem>("ImageVideoItem");
            _textItem = Require<JigArrowMenuItem>("TextItem");
            _saveModelItem = Require<JigArrowMenuItem>("SaveModelItem");
            _replaceModelItem = Require<JigArrowMenuItem>("ReplaceModelItem");

            _viewJigMenu = Require<JigArrowMenu>("ViewJigMenu");
            _previewItem = Require<JigArrowMenuItem>("PreviewItem");
            _viewInARItem = Require<JigArrowMenuItem>("ViewInARItem");
            _openInBrowserItem = Require<JigArrowMenuItem>("OpenInBrowserItem");
            _openInVisionProItem = Require<JigArrowMenuItem>("OpenInVisionProItem");

            _helpMenu = Require<JigArrowMenu>("HelpMenu");
            _keyboardShortcutsItem = Require<JigArrowMenuItem>("KeyboardShortcutsItem");
            _helpCenterItem = Require<JigArrowMenuItem>("HelpCenterItem");
            _tutorialsItem = Require<JigArrowMenuItem>("TutorialsItem");
            _whatsNewItem = Require<JigArrowMenuItem>("WhatsNewItem");
            _contactUsItem = Require<JigArrowMenuItem>("ContactUsItem");
        }

        /// <summary>
        /// Every row closes its menu before running its action, through RegisterRows. The Add
        /// menu's dimmed rows are refreshed whenever the selection changes.
        /// </summary>
        private void RegisterMenus()
        {
            RegisterRows(_addToggle,
                (_importCadItem, OnImportCadClicked),
                (_libraryItem, OnLibraryClicked),
                (_imageVideoItem, OnImageVideoClicked),
                (_textItem, OnTextClicked),
                (_saveModelItem, OnSaveModelClicked),
                (_replaceModelItem, OnReplaceModelClicked));

            RegisterRows(_viewJigToggle,
                (_previewItem, OnPreviewClicked),
                (_viewInARItem, OnViewInARClicked),
                (_openInBrowserItem, OnOpenInBrowserClicked),
                (_openInVisionProItem, OnOpenInVisionProClicked));

            RegisterRows(_helpToggle,
                (_keyboardShortcutsItem, () => UIManager.Instance.ShowKeyboardShortcuts()),
                (_helpCenterItem, () => OpenUrlWrapper.OpenUrl("https://link.vendor.example/e/in-app-help-center")),
                (_tutorialsItem, () => OpenUrlWrapper.OpenUrl("https://www.product.example/tutorials")),
                (_whatsNewItem, () => OpenUrlWrapper.OpenUrl("https://www.product.example/whats-new")),
                (_contactUsItem, () => OpenUrlWrapper.OpenUrl("https://link.vendor.example/e/contact-us")));

            EventManager.StartListening(Events.ElementSelected,
                (_, _) => UpdateAddMenuForSelection());
            EventManager.StartListening(Events.ElementUnSelected,
                (_, _) => UpdateAddMenuForSelection());
        }

        // Picking a row turns its owner toggle back off and then does the work.
        private static void RegisterRows(JigToggleButton owner, params (JigArrowMenuItem item, Action run)[] rows)
        {
            foreach (var (item, run) in rows)
            {
                item.Chosen += () =>
                {
                    // Switching the owner off with notify runs its handler, which hides the menu,
                    // so the action runs with the menu already closing.
                    SetSelected(owner, false, notify: true);
                    run();
                };
            }
        }

        /// <summary>
        /// Goes through the toggle with notify, so exclusivity and OnAddToggleChanged apply just as
        /// they do for a click.
        /// </summary>
        public void SetAddMenuShown(bool isShown)
        {
            SetSelected(_addToggle, isShown, notify: true);
        }

        /// <summary>
        /// Shows or hides the View Jig menu, setting the toggle without notifying it.
        /// </summary>
        public void ToggleViewJigMenu(bool isOn)
        {
            // Setting the toggle silently skips the desktop and device branching in
            // OnViewJigToggleChanged and shows or hides the menu directly.
            SetSelected(_viewJigToggle, isOn, notify: false);
            SetMenuShown(_viewJigMenu, _viewJigToggle, isOn);
        }

        /// <summary>
        /// Closes the View Jig menu.
        /// </summary>
        public void HideViewJigMenu()
        {
            HideMenu(_viewJigMenu);
        }

        /// <summary>
        /// The check is asynchronous, so the action runs later, or not at all when storage is full,
        /// in which case an error popup shows the used and total amounts.
        /// </summary>
        private static void IfStorageHasSpace(Action onHasSpace)
        {
            AccountManager.Instance.ValidateStorageHasSpace((hasSpace, amountUsed, totalStorage) =>
            {
                if (hasSpace)
                {
                    onHasSpace();
                    return;
                }

                PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, 0L);
            });
        }

        #endregion

        private void OnAddToggleChanged(bool isOn)
        {
            // Any pending replace is stopped on both opening and closing, so the Add menu never
            // stays open in replacing mode.
            GameManager.Instance.StopReplacing();

            if (!isOn)
            {
                HideMenu(_addMenu);
                if (HintManager.Instance != null)
                {
                    HintManager.Instance.Hide("saveModel", overrideTimer: false);
                }
                return;
            }

            // The selection state is refreshed before the menu opens, so the dimmed rows are right
            // the moment it shows. The model store is closed so the two don't overlap.
            EventManager.TriggerEvent(Events.AssetImportFlowOpened);
            UpdateAddMenuForSelection();
            if (UIController.Instance.IsModelStoreVisible)
            {
                UIController.Instance.SetModelStoreVisible(false);
            }
            ShowMenu(_addMenu, _addToggle);
            ShowSaveModelHint();
        }

        private void ShowSaveModelHint()
        {
            // No hint appears in an empty Jig or during a tutorial.
            if (HintManager.Instance == null
                || DataManager.Instance.JigData.JigModelData.Models.Count == 0
                || IsTutorial)
            {
                return;
            }

            SetHintTarget("saveModel", StandIn(ref _saveModelStandIn, "SaveModelItem", _saveModelItem));
            HintManager.Instance.Show("saveModel");
        }

        /// <summary>
        /// Both flags start false each time. Save is allowed only for exactly one selected inner
        /// parent whose model is neither an image/video upload nor a text box. Replace also needs
        /// the feature flag. Example: two selected elements leave both rows dimmed.
        /// </summary>
        private void UpdateAddMenuForSelection()
        {
            if (SelectionManager.Instance == null)
            {
                return;
            }

            _canSaveModel = false;
            _canReplaceModel = false;

            var selected = SelectionManager.Instance.SelectedElement;
            if (SelectionManager.Instance.SelectionCount == 1
                && selected != null
                && selected.IsInnerParent())
            {
                var jigModel = selected.JigElement().GetJigModel();
                var isSavableModel = jigModel != null && !jigModel.IsEasyImageVideoUpload() && !jigModel.IsTextBox();
                _canSaveModel = isSavableModel;
                _canReplaceModel = isSavableModel && FeatureFlags.Features.IsReplaceModelEnabled;
            }

            _saveModelItem.Dimmed = !_canSaveModel;
            _replaceModelItem.Dimmed = !_canReplaceModel;
            // With the feature off, the replace row is hidden rather than dimmed.
            SetDisplayed(_replaceModelItem, FeatureFlags.Features.IsReplaceModelEnabled);
        }


        private void OnImportCadClicked()
        {
            IfStorageHasSpace(() =>
                UIController.Instance.MainCanvasController.ModelStorePanelController.OnImportModelButtonClicked());

            // The timer starts as soon as the row is picked, even before the storage check
            // answers.
            GameManager.Instance.StartImportButtonClickedTimer();
        }

        private void OnLibraryClicked()
        {
            IfStorageHasSpace(() => UIController.Instance.SetModelStoreVisible(true));
        }

        private void OnImageVideoClicked()
        {
            if (_textureUploadPopup != null)
            {
                return;
            }

            // The entry's id is what ImportVideo and ImportImage pass to the resource loader as
            // the template for the new image plane.
            var modelEntry = new LibraryEntry<LibraryModel>(null, new EntryInfo(), "tenant")
            {
                Id = 13516,
                TenantId = 1
            };
            IfStorageHasSpace(() => ShowImageVideoUploadPopup(modelEntry));
        }

        private void OnTextClicked()
        {
            // Creation is asynchronous. On success the new text box is taken from the selection,
            // its label text is emptied, and the text box tool is selected.
            GameManager.ModelLoader.CreateTextBox(success =>
            {
                if (!success)
                {
                    return;
                }

                var createdElement = SelectionManager.Instance.SelectedElement;
                var textElement = createdElement != null ? createdElement.GetComponentInChildren<TextElement>() : null;
                if (textElement != null)
                {
                    textElement.SetDescription("");
                }
                UIController.Instance.MainCanvasController.ToolBarController.SelectTextBoxTool();
            });

            // Logged at once, whether or not the creation later succeeds.
            JigAnalytics.LogAddTextBoxButtonClicked();
        }

        private void OnSaveModelClicked()
        {
            // The dimmed row still responds, with an explanation instead of the save.
            if (!_canSaveModel)
            {
                ExplainModelOnlyAction(false);
                return;
            }

            if (!SelectionManager.Instance.IsSomethingSelected)
            {
                return;
            }

            if (HintManager.Instance != null)
            {
                HintManager.Instance.Hide("saveModel", overrideTimer: true);
            }

            // The element and model are captured now, so the popup opens for the element selected
            // at click time even if the storage check answers later.
            var jigElement = SelectionManager.Instance.SelectedElement.JigElement();
            var jigModel = jigElement.GetJigModel();
            IfStorageHasSpace(() =>
            {
                var controller = UIController.Instance.MainCanvasController;
                controller.SaveModelPopup.Show();
                controller.SaveModelPopup.Init(GameManager.Instance.ModelThumbnailCamera, jigElement);
            });

            JigAnalytics.LogTenantModelUploadButtonClicked(jigModel.FullFileName, jigModel.ModelName, AccountManager.Instance.CurrentTenantId);
        }

        private void OnReplaceModelClicked()
        {
            if (!_canReplaceModel)
            {
                ExplainModelOnlyAction(true);
                return;
            }

            GameManager.Instance.StartReplacing();
            UIController.Instance.MainCanvasController.ReplaceObjectPopup.Show();
        }

        /// <summary>
        /// When the selection is not an image or text element, the member is asked to select a
        /// whole object. Otherwise a message says only 3D objects qualify, worded for saving or
        /// replacing.
        /// </summary>
        private static void ExplainModelOnlyAction(bool isReplacing)
        {
            if (!HasSelectedImageOrText())
            {
                UIController.Instance.MainCanvasController.SelectWholeObjectPopup.Show();
                return;
            }

            var panel = UIManager.Instance.PopupMedia;
            panel.Configure("Saving to your library", isReplacing ? "Sorry, only 3D objects can be replaced." : "Sorry, only 3D objects can currently be saved to your library.");
            panel.Show();
        }

        private static bool HasSelectedImageOrText()
        {
            if (SelectionManager.Instance.SelectedElement == null)
            {
                return false;
            }

            // The null-conditional covers a selected object with no element component, which
            // counts as neither.
            var model = SelectionManager.Instance.SelectedElement.JigElement()?.GetJigModel();
            return model != null && (model.IsEasyImageVideoUpload() || model.IsTextBox());
        }

        /// <summary>
        /// The label is emptied on this stage, then copied as the Label property to every stage, so
        /// the element has the same empty label in all of them.
        /// </summary>
        private static void ClearDescriptionAndSpreadToAllStages(JigElement element)
        {
            element.SetDescription("");
            ToolManager.Instance.SpreadProperty(
                ToolManager.ElementProperty.Label,
                StageManager.Instance.Stages,
                new List<GameObject> { element.gameObject });
        }

        /// <summary>
        /// The popup is instantiated under the main canvas and moved last among its siblings, so it
        /// draws on top. Its two callbacks start the video or image import.
        /// </summary>
        private void ShowImageVideoUploadPopup(LibraryEntry<LibraryModel> modelEntry)
        {
            if (_textureUploadPopupPrefab == null)
            {
                Debug.LogError("NavigationBarPanel: the texture upload popup prefab isn't assigned on UIManager.");
                return;
            }

            _textureUploadPopup = Object.Instantiate(_textureUploadPopupPrefab, UIController.Instance.MainCanvasController.transform);
            _textureUploadPopup.transform.SetAsLastSibling();
            _textureUploadPopup.Show(
                (url, _, _, assetFileID, languageTag) => ImportVideo(modelEntry, url, assetFileID, languageTag),
                (imagePath, textureBytes) => ImportImage(modelEntry, imagePath, textureBytes));
        }

        private static void ImportVideo(LibraryEntry<LibraryModel> modelEntry, string url, string assetFileID, string languageTag)
        {
            // An empty or null language tag files the video under the Jig's default language
            // index. Any other tag files it under that tag.
            var asset = languageTag.IsNullOrEmpty()
                ? DataManager.Instance.JigData.JigAssets.GetOrCreateVideoAsset(url, DataManager.Instance.JigData.JigMetaData.DefaultLanguageIndex, assetFileID)
                : DataManager.Instance.JigData.JigAssets.GetOrCreateVideoAsset(url, languageTag, assetFileID);

            // Once the image plane has loaded, the selection is taken to hold the new element.
            // Each rendered element gets an unlit material and the video asset, and every element
            // gets its label cleared.
            FileIOCore.LoadLibraryModelEntryFromResource(modelEntry.Id, new[] { "modelLibraryImagePlane" }, success =>
            {
                if (!success)
                {
                    return;
                }
                TagAsImagePlane(DataManager.Instance.GetLastAddedJigModel());

                foreach (var element in SelectionManager.Instance.SelectedJigElements)
                {
                    if (element is RenderedElement renderedElement)
                    {
                        renderedElement.UseUnlitMaterial();
                        renderedElement.SetVideo(new JigVideoAsset(asset.UID));
                    }
                    ClearDescriptionAndSpreadToAllStages(element);
                }
            });
        }

        private static void ImportImage(LibraryEntry<LibraryModel> modelEntry, string imagePath, byte[] textureBytes)
        {
            // An empty path ends the import before anything is loaded.
            if (string.IsNullOrEmpty(imagePath))
            {
                return;
            }

            FileIOCore.LoadLibraryModelEntryFromResource(modelEntry.Id, new[] { "modelLibraryImagePlane" }, success =>
            {
                if (!success)
                {
                    return;
                }

                // Captured before the texture import, which is asynchronous, so the tag is added
                // to the model that this load created.
                var jigModel = DataManager.Instance.GetLastAddedJigModel();

                foreach (var element in SelectionManager.Instance.SelectedJigElements)
                {
                    if (element is RenderedElement renderedElement)
                    {
                        renderedElement.UseUnlitMaterial();
                    }
                }

                // Only the primary selected element receives the diffuse texture. Any error text
                // ends the import without tagging or scaling.
                TextureManagerWorkshop.Instance.ImportTextureForElement(SelectionManager.Instance.SelectedElement, "diffuse", imagePath, textureBytes, result =>
                {
                    if (!result.Error.IsNullOrEmpty())
                    {
                        return;
                    }

                    TagAsImagePlane(jigModel);

                    var texture = result.Texture.UnityTexture;
                    // Width divides height, and the selected elements' x scale is multiplied by
                    // it. For example, a 1920×1080 texture gives about 1.78, so a plane with x
                    // scale 1 becomes about 1.78 wide.
                    var aspectRatio = texture.width / (float)texture.height;

                    foreach (var element in SelectionManager.Instance.SelectedJigElements)
                    {
                        element.Scale = new Vector3(
                            element.Scale.x * aspectRatio,
                            element.Scale.y,
                            element.Scale.z);

                        if (element is RenderedElement renderedElement)
                        {
                            // The video is cleared so the image texture shows.
                            renderedElement.SetVideo(null);
                        }
                        ClearDescriptionAndSpreadToAllStages(element);
                    }
                });
            });
        }

        /// <summary>
        /// Adds the tag only when it is absent, so repeated calls leave one copy.
        /// </summary>
        private static void TagAsImagePlane(JigModel jigModel)
        {
            if (!jigModel.InternalTags.Contains("modelLibraryImagePlane"))
            {
                jigModel.InternalTags.Add("modelLibraryImagePlane");
            }
        }

        private void OnPreviewClicked()
        {
            // Goes straight to the AR view without any save prompt.
            JigAnalytics.LogViewJigInDeviceButtonClicked();
            ARManager.Instance.ViewInAR("Workshop");
        }

        private void OnViewInARClicked()
        {
            JigAnalytics.ViewInARButtonClicked(true);
            // The QR code popup opens after the unsaved-changes prompt is settled, whichever
            // choice is made.
            ShowSavePopup(_ => UIController.Instance.MainCanvasController.QRCodePopup.Show());
        }

        /// <summary>
        /// The tutorial's View in AR step: shows the QR code popup straight away and
        /// closes the View Jig menu.
        /// </summary>
        public void ClickViewInARInTutorial()
        {
            // Unlike OnViewInARClicked, this skips the unsaved-changes prompt.
            JigAnalytics.ViewInARButtonClicked(true);
            UIController.Instance.MainCanvasController.QRCodePopup.Show();
            ToggleViewJigMenu(false);
        }

        private void OnOpenInBrowserClicked()
        {
            JigAnalytics.LogViewJigInBrowserButtonClicked();
            // The share is made after the save prompt is settled. Its completion callback opens
            // the Jig's deeplink URL.
            ShowSavePopup(_ => GameManager.Instance.ShareJig(
                DataManager.JigMetaData, "JigSharedViaShareableLink", false, "&r=1",
                () => OpenUrlWrapper.OpenUrl(DataManager.JigMetaData.DeeplinkURL)));
        }

        private void OnOpenInVisionProClicked()
        {
            UIController.Instance.MainCanvasController.OpenInAvpPopupController.Show();
            JigAnalytics.ViewInVisionProButtonClicked("workshop");
        }

        /// <summary>
        /// The prompt is skipped when history has no changes or the current data hash equals the
        /// last saved one. Example: an undone edit keeps HasChanges true, but the matching hashes
        /// still skip it. "Don't save" runs the callback with true, and "Save" hands it to SaveJig.
        /// </summary>
        private static void ShowSavePopup(Action<bool> callback)
        {
            if (!HistoryManager.Instance.HasChanges || DataManager.Instance.LastSaveMd5 == DataManager.Instance.GetCurrentDataMd5())
            {
                callback?.Invoke(true);
                return;
            }

            var panel = UIManager.Instance.PopupMedia;
            panel.Configure("You have unsaved changes", "Would you like to save before viewing your Jig?", PopupType.Info);
            panel.Show(
                PopupButton.Primary("Save", () => GameManager.Instance.SaveJig(callback)),
                PopupButton.Secondary("Don't save", () => callback?.Invoke(true)));
        }


        #region Staff menu

        /// <summary>
        /// Cards and their controls are required too, so a missing one stops the constructor just
        /// as a missing button does.
        /// </summary>
        private void QueryStaff()
        {
            _staffMenu = Require<JigArrowMenu>("StaffMenu");
            _explodeItem = Require<JigArrowMenuItem>("ExplodeItem");
            _accountStorageItem = Require<JigArrowMenuItem>("AccountStorageItem");
            _imageLimitItem = Require<JigArrowMenuItem>("ImageLimitItem");
            _parentItem = Require<JigArrowMenuItem>("ParentItem");

            _explodeCard = Require<VisualElement>("ExplodeCard");
            _explodeCentreSwitch = Require<JigSwitch>("ExplodeCentreSwitch");
            _explodeAxisSwitch = Require<JigSwitch>("ExplodeAxisSwitch");
            _explodeAxisXSwitch = Require<JigSwitch>("ExplodeAxisXSwitch");
            _explodeAxisYSwitch = Require<JigSwitch>("ExplodeAxisYSwitch");
            _explodeAxisZSwitch = Require<JigSwitch>("ExplodeAxisZSwitch");
            _explodeGridSwitch = Require<JigSwitch>("ExplodeGridSwitch");
            _explodeSlider = Require<JigSlider>("ExplodeSlider");

            _accountCard = Require<VisualElement>("AccountCard");
            _useTestStorageSwitch = Require<JigSwitch>("UseTestStorageSwitch");
            _storageLimitField = Require<JigTextField>("StorageLimitField");
            _storageUsedField = Require<JigTextField>("StorageUsedField");

            _imageLimitCard = Require<VisualElement>("ImageLimitCard");
            _imageLimitField = Require<JigTextField>("ImageLimitField");
        }

        /// <summary>
        /// The remaining rows are looked up with Q only, and each one runs its action directly
        /// without closing the staff menu.
        /// </summary>
        private void RegisterStaff()
        {
            this.Q<JigArrowMenuItem>("OrbitItem").clicked += OnOrbitClicked;
            this.Q<JigArrowMenuItem>("ActionsItem").clicked +=
                () => UIController.Instance.MainCanvasController.ActionsPanelController.Show();
            this.Q<JigArrowMenuItem>("HideSelectionItem").clicked +=
                () => ElementManager.Instance.HideElements(SelectionManager.Instance.SelectedJigElements);
            this.Q<JigArrowMenuItem>("ShowHiddenItem").clicked +=
                () => ElementManager.Instance.ShowHiddenElements();
            this.Q<JigArrowMenuItem>("DeviceInspectorItem").clicked +=
                () => UIController.Instance.MainCanvasController.DeviceInspectorPanelController.Toggle();
            this.Q<JigArrowMenuItem>("BlenderLabelsItem").clicked += OnBlenderLabelsClicked;
            _parentItem.clicked +=
                () => UIController.Instance.MainCanvasController.ToolBarController.OnClickParentingButton();
            this.Q<JigArrowMenuItem>("UnparentItem").clicked +=
                () => UIController.Instance.MainCanvasController.ToolBarController.OnClickBreakParentButton();
            this.Q<JigArrowMenuItem>("UploadMovoItem").clicked += OnUploadMovoClicked;
            this.Q<JigArrowMenuItem>("BlenderToJigItem").clicked += OnBlenderToJigClicked;
            this.Q<JigArrowMenuItem>("UndeleteItem").clicked += OnUndeleteClicked;

            // These only open cards, so picking them leaves the menu standing.
            _explodeItem.clicked += () => ToggleCard(_explodeCard, _explodeItem);
            _accountStorageItem.clicked += () => ToggleCard(_accountCard, _accountStorageItem);
            _imageLimitItem.clicked += () => ToggleCard(_imageLimitCard, _imageLimitItem);

            _explodeCentreSwitch.RegisterValueChangedCallback(evt => OnExplodeCentreChanged(evt.newValue));
            _explodeAxisSwitch.RegisterValueChangedCallback(evt => OnExplodeAxisChanged(evt.newValue));
            _explodeAxisXSwitch.RegisterValueChangedCallback(evt => OnExplodeAxisPicked(_explodeAxisXSwitch, Vector3.right, evt.newValue));
            _explodeAxisYSwitch.RegisterValueChangedCallback(evt => OnExplodeAxisPicked(_explodeAxisYSwitch, Vector3.up, evt.newValue));
            _explodeAxisZSwitch.RegisterValueChangedCallback(evt => OnExplodeAxisPicked(_explodeAxisZSwitch, Vector3.forward, evt.newValue));
            _explodeGridSwitch.RegisterValueChangedCallback(evt => OnExplodeGridChanged(evt.newValue));
            _explodeSlider.RegisterValueChangedCallback(evt => OnExplodeSliderChanged(evt.newValue));

            _storageLimitField.LabelText = "Storage (MB)";
            _storageUsedField.LabelText = "Used (MB)";
            _imageLimitField.LabelText = "Limit (MB)";
            // The 10 shown here is the same value the limit falls back to below when the entry is
            // empty or not positive.
            _imageLimitField.SetBaseHint($"Default is {10} MB, max {FileImportSettings.StaffImageMaxSize} MB. " +
                                         "Resets on restart.");

            // Both storage fields apply only text that parses as an int. Anything else leaves the
            // previous test value in place.
            _useTestStorageSwitch.RegisterValueChangedCallback(evt => AccountManager.Instance.UseTenantStorageTestSettings = evt.newValue);
            _storageLimitField.OnValueChanged += value =>
            {
                if (int.TryParse(value, out var limit))
                {
                    AccountManager.Instance.TestStorageLimitMB = limit;
                }
            };
            _storageUsedField.OnValueChanged += value =>
            {
                if (int.TryParse(value, out var used))
                {
                    AccountManager.Instance.TestCurrentUsedMB = used;
                }
            };

            // Any typed character that is not a digit is replaced with '\0', so minus signs and
            // letters are not kept as typed.
            _imageLimitField.ValidateInput = (_, _, addedChar) => char.IsDigit(addedChar) ? addedChar : '\0';
            _imageLimitField.OnValueChanged += value =>
            {
                // A positive entry is capped at the staff maximum. Anything unparsable or zero
                // falls back to 10. For example, "0" gives 10, and an entry above the maximum
                // gives the maximum.
                FileImportSettings.ImageMaxSize = int.TryParse(value, out var limit) && limit > 0
                    ? Mathf.Min(limit, FileImportSettings.StaffImageMaxSize)
                    : 10;
            };
            // When editing ends, the field is rewritten with the limit actually in effect.
            _imageLimitField.OnEditEnded += ShowImageLimit;

            RegisterCardPlacement();
            // Closing the staff menu by any route also closes its cards, which ends the explode
            // card's listening.
            _staffMenu.Hidden += HideCards;
        }

        /// <summary>
        /// The screen point is converted to panel coordinates first. While the staff menu is closed
        /// the answer is always false.
        /// </summary>
        public bool IsScreenPointOnParentingButton(Vector2 screenPoint)
        {
            if (_staffMenu.IsShown)
            {
                return _parentItem.worldBound.Contains(ScreenToPanel(screenPoint));
            }

            return false;
        }

        /// <summary>
        /// Opened directly rather than through ShowMenu, so it is not tracked as _shownMenu and a
        /// press elsewhere does not close it.
        /// </summary>
        private void OnStaffToggleChanged(bool isOn)
        {
            if (isOn)
            {
                _staffMenu.ShowBeside(_staffToggle, RightEdge);
            }
            else
            {
                _staffMenu.Hide();
            }
        }

        // A card opens to the right of its menu, level with the row that was
        // picked. Only one is open at a time.
        private void ToggleCard(VisualElement card, VisualElement row)
        {
            // Read before HideCards, which removes the class. Otherwise a second click could never
            // tell that the card was open and close it.
            var opening = !card.ClassListContains(USS_CARD_SHOWN);

            HideCards();

            if (!opening)
            {
                return;
            }

            card.AddToClassList(USS_CARD_SHOWN);

            // Each card loads its current values as it opens, then it is placed.
            if (card == _explodeCard)
            {
                OnExplodeCardShown();
            }
            else if (card == _accountCard)
            {
                OnAccountCardShown();
            }
            else if (card == _imageLimitCard)
            {
                ShowImageLimit();
            }

            PlaceCard(card, row);
        }

        /// <summary>
        /// Only the explode card needs its hidden handler, and only when it was really shown, so
        /// the stop-listening and clearing run just once.
        /// </summary>
        private void HideCards()
        {
            if (_explodeCard.ClassListContains(USS_CARD_SHOWN))
            {
                _explodeCard.RemoveFromClassList(USS_CARD_SHOWN);
                OnExplodeCardHidden();
            }

            _accountCard.RemoveFromClassList(USS_CARD_SHOWN);
            _imageLimitCard.RemoveFromClassList(USS_CARD_SHOWN);
        }

        // A card's size is not known until it has been laid out, so a shown card is
        // placed again whenever it or the menu changes size, and when the menu scrolls.
        private void RegisterCardPlacement()
        {
            _staffMenu.RegisterCallback<GeometryChangedEvent>(_ => PlaceShownCards());
            _staffMenu.Scrolled += PlaceShownCards;
            _explodeCard.RegisterCallback<GeometryChangedEvent>(_ => PlaceShownCards());
            _accountCard.RegisterCallback<GeometryChangedEvent>(_ => PlaceShownCards());
            _imageLimitCard.RegisterCallback<GeometryChangedEvent>(_ => PlaceShownCards());
        }

        private void PlaceShownCards()
        {
            if (_explodeCard.ClassListContains(USS_CARD_SHOWN))
            {
                PlaceCard(_explodeCard, _explodeItem);
            }
            if (_accountCard.ClassListContains(USS_CARD_SHOWN))
            {
                PlaceCard(_accountCard, _accountStorageItem);
            }
            if (_imageLimitCard.ClassListContains(USS_CARD_SHOWN))
            {
                PlaceCard(_imageLimitCard, _imageLimitItem);
            }
        }

        private void PlaceCard(VisualElement card, VisualElement row)
        {
            // Before the menu has been laid out its width is NaN or zero, and placing would use
            // garbage. The geometry callbacks place the card again later.
            if (float.IsNaN(_staffMenu.worldBound.width) || _staffMenu.worldBound.width <= 0f)
            {
                return;
            }

            var staffFrame = this.WorldToLocal(_staffMenu.worldBound);
            var rowFrame = this.WorldToLocal(row.worldBound);
            // An unmeasured card height counts as zero.
            var height = card.layout.height;
            var bottom = layout.height - CARD_GAP - (float.IsNaN(height) ? 0f : height);

            // The card sits a gap to the right of the menu and level with the row, kept at least a
            // gap from the top and bottom. With a panel height of 600 and a card height of 200,
            // bottom is 392: a row at y 500 gives 392, a row at 2 gives 8, and a card taller than
            // the panel stays at 8.
            card.style.translate = new StyleTranslate(new Translate(
                staffFrame.xMax + CARD_GAP,
                Mathf.Clamp(rowFrame.y, CARD_GAP, Mathf.Max(CARD_GAP, bottom))));
        }

        private void OnAccountCardShown()
        {
            // The switch is set without notify so opening the card does not write the setting
            // back. The fields are filled through Value, which may run their change handlers with
            // the same numbers.
            _useTestStorageSwitch.SetValueWithoutNotify(AccountManager.Instance.UseTenantStorageTestSettings);
            _storageLimitField.Value = AccountManager.Instance.TestStorageLimitMB.ToString();
            _storageUsedField.Value = AccountManager.Instance.TestCurrentUsedMB.ToString();
        }

        // Shows the limit in effect, which is re-read because the entered value
        // may have been clamped or reset.
        private void ShowImageLimit()
        {
            _imageLimitField.SetValueWithoutNotify(FileImportSettings.ImageMaxSize.ToString());
        }

        private void OnOrbitClicked()
        {
            if (!TryGetCameraOrbit(out var orbit))
            {
                return;
            }

            // Switches orbiting off when it is on, and otherwise asks the GameManager to orbit
            // around the Jig.
            if (orbit.Orbit)
            {
                orbit.SetOrbitOn(false, 0);
            }
            else
            {
                GameManager.Instance.OrbitAroundJig();
            }
        }

        /// <summary>
        /// Nothing happens without a selection. After confirming, every submesh of the selected
        /// element's model is relabelled from its simple name and the model name.
        /// </summary>
        private static void OnBlenderLabelsClicked()
        {
            if (!SelectionManager.Instance.IsSomethingSelected)
            {
                return;
            }

            UIManager.Instance.ShowPopup(
                "Blender label tricks!",
                "This will use our label conventions to replace all labels on this MODEL based on Blender mesh names. Are you sure?",
                PopupType.None,
                true,
                PopupButton.Cancel("Cancel"),
                PopupButton.Primary("Update labels", () =>
                {
                    var jigModel = SelectionManager.Instance.SelectedElement.JigElement()?.GetJigModel();
                    if (jigModel == null)
                    {
                        return;
                    }

                    // An empty model name is replaced in the model itself, not just for the
                    // labels.
                    if (jigModel.ModelName.IsNullOrEmpty())
                    {
                        jigModel.ModelName = "untitled";
                    }

                    // Underscores become spaces, so "gear_box" is used as "gear box".
                    var cleanName = jigModel.ModelName.Replace('_', ' ');
                    foreach (var subMeshGuid in jigModel.SubMeshes.Select(s => s.UID).ToList())
                    {
                        // Every submesh UID must map to an element, since the result is used
                        // without a null check.
                        var subMeshElement = ElementManager.Instance.GetElementForUID(subMeshGuid).JigElement();
                        subMeshElement.SetDescription(JigLabelUtils.SanitizeLabelName(subMeshElement.SimpleName, cleanName));
                    }

                    UIManager.Instance.ShowPopup("Done!", "All labels have been replaced. You should probably make sure it worked.");
                }));
        }

        /// <summary>
        /// A Jig whose metadata marks it supported runs DoMovo at once. Any other Jig first needs a
        /// Yes on the warning.
        /// </summary>
        private static void OnUploadMovoClicked()
        {
            if (DataManager.Instance.JigData.JigMetaData.MovoSupported)
            {
                DoMovo();
                return;
            }

            var panel = UIManager.Instance.PopupMedia;
            panel.Configure("WARNING", "This Jig was created with an app version <9.2\nand MOVO could break it, are you sure? [STAFF]");
            panel.Show(
                PopupButton.Secondary("No"),
                PopupButton.Primary("Yes", DoMovo));
        }

        /// <summary>
        /// Switches the mode on, turns off exploding in the Jig view, saves, and then opens the
        /// performance panel.
        /// </summary>
        private static void DoMovo()
        {
            DataManager.Instance.JigData.JigMetaData.MovoEnabled = true;
            DataManager.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode = false;
            GameManager.Instance.SaveJig();
            UIController.Instance.MainCanvasController.PerformancePanelController.Show(false);
        }

        private static void OnBlenderToJigClicked()
        {
            // Only text files can be picked. A failed pick or an empty path does nothing.
            var options = new FileImportOptions { FileTypes = new[] { FileType.TEXT } };
            FileImporter.PickSingleFile(result =>
            {
                if (!result.IsSuccess || string.IsNullOrEmpty(result.FilePath))
                {
                    return;
                }

                BlenderToJig.BlenderFileConversionToJigData(result.FilePath);
            }, options);
        }

        private static void OnUndeleteClicked()
        {
            // The selected element must be in the current stage's element data, because the
            // indexer is used. That data is then added to every stage that lacks the element, and
            // stages that already have it keep their own.
            var selected = SelectionManager.Instance.SelectedElement;
            if (selected == null)
            {
                return;
            }

            var elementData = StageManager.Instance.CurrentStage.Elements[selected];
            foreach (var stage in StageManager.Instance.Stages)
            {
                if (!stage.Elements.ContainsKey(selected))
                {
                    stage.Elements.Add(selected, elementData);
                }
            }
        }

        // While the card is open, every selection change resets it and then shows the
        // state of the new selection. Closing the card forgets the effects it started.
        private void OnExplodeCardShown()
        {
            // The card starts reset each time it opens. Subscribing here and unsubscribing in
            // OnExplodeCardHidden keeps these handlers active only while the card is open.
            ResetExplodeCard();
            EventManager.StartListening(Events.ElementSelected, OnExplodeSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnExplodeSelectionCleared);
        }

        private void OnExplodeCardHidden()
        {
            _explodeEffects.Clear();
            EventManager.StopListening(Events.ElementSelected, OnExplodeSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnExplodeSelectionCleared);
        }

        private void OnExplodeSelectionChanged(object target, object data)
        {
            ResetExplodeCard();
            ShowExplodeStateForSelection();
        }

        private void OnExplodeSelectionCleared(object target, object data)
        {
            ResetExplodeCard();
        }

        /// <summary>
        /// Only the card's controls are reset, without notify, so no effect is started or reset and
        /// any running effects keep going.
        /// </summary>
        private void ResetExplodeCard()
        {
            _explodeSlider.SetValueWithoutNotify(EXPLODE_DEFAULT_NORMALIZED * _explodeSlider.highValue);
            _explodeCentreSwitch.SetValueWithoutNotify(false);
            _explodeAxisSwitch.SetValueWithoutNotify(false);
            _explodeGridSwitch.SetValueWithoutNotify(false);
            // The None mode clears all three mode classes, hiding every mode's controls.
            SetExplodeMode(ExplodeMode.None);
        }

        // The card's style shows the controls of the active mode.
        private void SetExplodeMode(ExplodeMode mode)
        {
            _explodeCard.EnableInClassList(USS_EXPLODE_CENTRE, mode == ExplodeMode.Centre);
            _explodeCard.EnableInClassList(USS_EXPLODE_AXIS, mode == ExplodeMode.Axis);
            _explodeCard.EnableInClassList(USS_EXPLODE_GRID, mode == ExplodeMode.Grid);
        }

        private void ShowExplodeStateForSelection()
        {
            // Single-object models disable the centre switch. Each later element overwrites the
            // switch's enabled state, so the last element decides it. Any element with a tracked
            // effect sets the centre mode and shows that effect's exploded value.
            foreach (var element in SelectionManager.Instance.SelectedJigElements)
            {
                if (element.IsSingleObjectModel())
                {
                    _explodeCentreSwitch.SetEnabled(false);
                    continue;
                }

                _explodeCentreSwitch.SetEnabled(true);
                if (_explodeEffects.TryGetValue(element, out var effect))
                {
                    _explodeCentreSwitch.SetValueWithoutNotify(true);
                    SetExplodeMode(ExplodeMode.Centre);
                    _explodeSlider.SetValueWithoutNotify(effect.ExplodedValue);
                }
            }
        }

        /// <summary>
        /// Switching on starts a centre explosion on every eligible selected element. Switching off
        /// puts the tracked ones back.
        /// </summary>
        private void OnExplodeCentreChanged(bool isOn)
        {
            SetExplodeMode(isOn ? ExplodeMode.Centre : ExplodeMode.None);
            if (isOn)
            {
                ApplyExplodeEffect(element => new ExplodeJigFromCentre(element));
                return;
            }

            ResetSelectedExplode();
        }

        /// <summary>
        /// Only the axis controls are shown here. No effect starts until one axis switch is picked.
        /// </summary>
        private void OnExplodeAxisChanged(bool isOn)
        {
            SetExplodeMode(isOn ? ExplodeMode.Axis : ExplodeMode.None);
            if (!isOn)
            {
                ResetSelectedExplode();
            }
        }

        /// <summary>
        /// Switching an axis off resets the selection's effects. The others are switched off
        /// without notify, so their reset handlers don't run; ApplyExplodeEffect resets any running
        /// effect itself.
        /// </summary>
        private void OnExplodeAxisPicked(JigSwitch picked, Vector3 direction, bool isOn)
        {
            if (!isOn)
            {
                ResetSelectedExplode();
                return;
            }

            // The three axes are exclusive, so picking one switches the others off.
            foreach (var other in new[] { _explodeAxisXSwitch, _explodeAxisYSwitch, _explodeAxisZSwitch })
            {
                if (other != picked)
                {
                    other.SetValueWithoutNotify(false);
                }
            }

            ApplyExplodeEffect(element => new ExplodeJigAlongAxis(element, direction));
        }

        private void OnExplodeGridChanged(bool isOn)
        {
            SetExplodeMode(isOn ? ExplodeMode.Grid : ExplodeMode.None);
            if (isOn)
            {
                ApplyExplodeEffect(element => new ExplodeJigIntoGrid(element, false));
                return;
            }

            ResetSelectedExplode();
        }

        /// <summary>
        /// Only selected elements with a tracked effect move. The others are ignored.
        /// </summary>
        private void OnExplodeSliderChanged(float value)
        {
            foreach (var element in SelectionManager.Instance.SelectedJigElements)
            {
                if (_explodeEffects.TryGetValue(element, out var effect))
                {
                    effect.ExplodeJig(value);
                }
            }
        }

        /// <summary>
        /// The multi-select pivot is turned off for the duration, and each reset's completion turns
        /// it back on. Single-object models are skipped. Each new effect starts at the slider's
        /// current value.
        /// </summary>
        private void ApplyExplodeEffect(Func<JigElement, ExplodeEffect> createEffect)
        {
            SetMultiSelectPivotEnabled(false);
            foreach (var element in SelectionManager.Instance.SelectedJigElements)
            {
                if (element.IsSingleObjectModel())
                {
                    continue;
                }

                // An element that is already exploding has to be put back before another
                // effect starts moving it, or the two would be fighting over its position.
                if (_explodeEffects.ContainsKey(element))
                {
                    ResetExplode(element);
                }

                var effect = createEffect(element);
                effect.EnableExplode(true);
                effect.ExplodeJig(_explodeSlider.value, 0.8f);
                // Replaces the entry while the old effect may still be resetting. This is why the
                // reset's completion checks that the entry still holds its own effect.
                _explodeEffects[element] = effect;
            }
        }

        /// <summary>
        /// Only selected elements are reset, so effects on elements that are no longer selected
        /// keep running.
        /// </summary>
        private void ResetSelectedExplode()
        {
            foreach (var element in SelectionManager.Instance.SelectedJigElements)
            {
                if (_explodeEffects.ContainsKey(element))
                {
                    ResetExplode(element);
                }
            }
        }

        /// <summary>
        /// The reset animates. Only when it completes is the effect disabled and destroyed, the
        /// pivot turned back on, and the entry removed if a newer effect has not replaced it.
        /// </summary>
        private void ResetExplode(JigElement element)
        {
            var effect = _explodeEffects[element];
            effect.ResetExplodedJig(instant: false, onComplete: () =>
            {
                effect.EnableExplode(false);
                SetMultiSelectPivotEnabled(true);
                effect.Destroy();
                if (_explodeEffects.TryGetValue(element, out var current) && current == effect)
                {
                    _explodeEffects.Remove(element);
                }
            });
        }

        private static void SetMultiSelectPivotEnabled(bool isEnabled)
        {
            // Does nothing when there is no pivot or it has no controller.
            if (SelectionManager.Instance.MultiSelectPivot != null
                && SelectionManager.Instance.MultiSelectPivot.TryGetComponent(out MultiSelectPivotController pivotController))
            {
                pivotController.enabled = isEnabled;
            }
        }

        #endregion

        /// <summary>
        /// Field initialisers run before the constructor body, so this starts true, and Require can
        /// clear it during the queries.
        /// </summary>
        private bool _controlsReady = true;
        private bool _viewJigDisabled;
        /// <summary>
        /// Filled by RegisterToggle with the toggles that switch each other off. UnselectAll walks
        /// it.
        /// </summary>
        private readonly List<JigToggleButton> _exclusiveToggles = new();

        /// <summary>
        /// Queries come first and all of them run, so every missing element is logged. Wiring
        /// happens only if all were found. Otherwise Show, Hide and RightEdge stay inert.
        /// </summary>
        public NavigationBarPanel(VisualTreeAsset uxml, TextureUploadPopupController textureUploadPopupPrefab) : base(uxml)
        {
            _textureUploadPopupPrefab = textureUploadPopupPrefab;
            _barGlow = Require<VisualElement>("BarGlow");
            QueryButtons();
            QueryMenus();
            QueryStaff();
            if (!_controlsReady)
            {
                return;
            }

            this.StretchToParentSize();
            // Only the stretched root ignores the pointer. Its children can still be picked, so
            // the workspace beneath stays clickable around the bar.
            pickingMode = PickingMode.Ignore;

            ApplyDeviceClass();
            RegisterButtons();
            RegisterMenus();
            RegisterStaff();
            RegisterTooltips();
            SubscribeToAppEvents();

            // Created paused, and only resumed when there is something to dismiss.
            _pressWatch = schedule.Execute(HideOnPressElsewhere).Every(0);
            _pressWatch.Pause();

            // Menus anchor to the bar's right edge, so each one is moved beside it whenever
            // the bar is laid out again.
            _barGlow.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                foreach (var menu in new[] { _addMenu, _viewJigMenu, _helpMenu, _staffMenu })
                {
                    menu.MoveTo(RightEdge);
                }
            });
            // Leaving the panel hides the bar at once, so no slide or menu survives detaching.
            RegisterCallback<DetachFromPanelEvent>(_ => Hide(immediate: true));
            
        }

        #region Layout

        /// <summary>
        /// The workspace shifts right by this much while the navigation bar is on screen.
        /// </summary>
        public float WidthWithOffset
        {
            // Converts the bar's right edge from panel units into main-canvas units. Example: a
            // right edge of 80 in an 800-wide panel with a 1920-wide canvas gives 192. It is zero
            // while hidden or before layout.
            get
            {
                if (!IsShown || !(layout.width > 0f))
                {
                    return 0f;
                }

                return RightEdge / layout.width * UIController.MainCanvasWidth;
            }
        }

        /// <summary>
        /// How far the rounded glow extends, including the safe inset. A left-aligned
        /// menu is anchored to this, so it opens beside the button it belongs to.
        /// </summary>
        public float RightEdge
        {
            get
            {
                // NaN when construction stopped early, so no menu is placed from missing elements.
                if (!_controlsReady)
                {
                    return float.NaN;
                }

                return _barGlow.layout.xMax;
            }
        }

        /// <summary>
        /// True from the start of a slide until it completes or is cancelled.
        /// </summary>
        public bool IsNavBarTweening => _slideAnimation != null;

        #endregion

        #region Showing and hiding

        public void Show()
        {
            if (!_controlsReady)
            {
                return;
            }

            UpdateUndoRedoButtons();
            SetHelpBadgeVisible(PlayerPrefs.GetInt("WorkshopHelpPanelSeen") <= 0);

            ApplySafeArea();
            EnsureStandIns();

            if (IsShown)
            {
                return;
            }

            base.Show();
            
        }

        public void Hide(bool immediate = false)
        {
            if (!_controlsReady)
            {
                return;
            }

            HideTooltip();

            // Returns when the bar is not shown, except for an immediate hide while it is still
            // displayed, which goes ahead and ends the display at once.
            if (!IsShown && (!immediate || !IsDisplayed))
            {
                return;
            }

            // The running slide is cancelled without its completion. The menu owner and staff
            // toggles are set off silently, and every menu is closed at once.
            CancelSlide();
            if (_shownMenuOwner != null)
            {
                SetSelected(_shownMenuOwner, false, false);
            }

            SetSelected(_staffToggle, false, false);
            HideMenus(true);
            base.Hide(immediate);
        }

        /// <summary>
        /// Hides the bar at once, without the slide.
        /// </summary>
        public void HideWithoutTransition()
        {
            Hide(immediate: true);
        }

        /// <summary>
        /// Each exclusive toggle is switched off with notify, so their handlers close their menus
        /// and panels.
        /// </summary>
        public void UnselectAll()
        {
            foreach (var toggle in _exclusiveToggles)
            {
                SetSelected(toggle, false);
            }
        }

        #endregion

        #region Slide

        protected override void AnimateIn()
        {
            StartSlide(slideIn: true, onComplete: null);
        }

        protected override void AnimateOut(Action onComplete)
        {
            StartSlide(slideIn: false, onComplete);
        }

        private void StartSlide(bool slideIn, Action onComplete)
        {
            CancelSlide();

            // Progress runs from 0 to 1 to slide in and from 1 to 0 to slide out, eased by
            // OutQuad. The completion clears the field before calling onComplete.
            var from = slideIn ? 0f : 1f;
            SetSlide(from);

            _slideAnimation = _barGlow.experimental.animation.Start(from, slideIn ? 1f : 0f, SLIDE_DURATION_MS,
                (_, progress) => SetSlide(progress));
            _slideAnimation.Ease(Easing.OutQuad);
            _slideAnimation.OnCompleted(() =>
            {
                _slideAnimation = null;
                onComplete?.Invoke();
            });
        }

        private void SetSlide(float progress)
        {
            // Progress 0 moves the glow a full width left, off screen, progress 0.5 moves it half,
            // and progress 1 puts it in place.
            _barGlow.style.translate = new StyleTranslate(new Translate(
                Length.Percent(-100f * (1f - progress)), 0f));
        }

        private void CancelSlide()
        {
            if (_slideAnimation == null)
            {
                return;
            }

            // The completion is cleared before stopping, so a cancelled slide-out never runs its
            // onComplete and cannot null a newer animation.
            _slideAnimation.OnCompleted(null);
            _slideAnimation.Stop();
            _slideAnimation = null;
        }

        #endregion

        #region Device layout

        // Styles the bar for the kind of device it runs on.
        private void ApplyDeviceClass()
        {
            // Without a GameManager the desktop style is used.
            var device = GameManager.Instance != null ? GameManager.Instance.CurrentDevice : DeviceCategory.Desktop;
            EnableInClassList(USS_IPHONE, device is DeviceCategory.Iphone or DeviceCategory.IphoneX);
            EnableInClassList(USS_DESKTOP, device == DeviceCategory.Desktop);
        }

        private void ApplySafeArea()
        {
            // Before the bar has a parent with a measured width, nothing is applied. Later calls
            // retry.
            var panelWidth = parent != null ? parent.layout.width : float.NaN;
            if (float.IsNaN(panelWidth))
            {
                return;
            }

            // The left inset is a fraction of the panel width. For example, 0.05 of 800 gives 40
            // of padding. Zero clears the inline padding back to the style sheet's value.
            var leftInset = SafeInsets.Left * panelWidth;
            _barGlow.style.paddingLeft = leftInset > 0f ? leftInset : StyleKeyword.Null;
            // Any right-side inset turns the corner margin class on.
            EnableInClassList(USS_CORNER_MARGIN, SafeInsets.Right > 0f);
        }

        #endregion

        #region Buttons

        private void RegisterToggle(JigToggleButton toggle, Action<bool> onChanged, bool exclusive)
        {
            if (exclusive)
            {
                _exclusiveToggles.Add(toggle);
            }

            // Setting another toggle's Selected fires its own handler, so its menu or panel closes
            // before this toggle's handler opens its own.
            toggle.SelectedChanged += isOn =>
            {
                // The panels share screen space, so switching one on switches the
                // others off.
                if (isOn && exclusive)
                {
                    foreach (var other in _exclusiveToggles)
                    {
                        if (other != toggle && other.Selected)
                        {
                            other.Selected = false;
                        }
                    }
                }

                onChanged(isOn);
            };
        }

        // Without notify, the toggle changes state without running its handler.
        private static void SetSelected(JigToggleButton toggle, bool isOn, bool notify = true)
        {
            if (notify)
            {
                toggle.Selected = isOn;
            }
            else
            {
                toggle.SetSelectedWithoutNotify(isOn);
            }
        }

        #endregion

        #region Menus

        /// <summary>
        /// Opens the menu beside its owner button, at the bar's right edge, and
        /// closes any other menu that was open.
        /// </summary>
        private void ShowMenu(JigArrowMenu menu, JigToggleButton owner)
        {
            // A different open menu is closed without switching its owner toggle off, so callers
            // that open a menu directly need to manage that toggle themselves.
            if (_shownMenu != null && _shownMenu != menu)
            {
                _shownMenu.Hide();
            }

            _shownMenu = menu;
            _shownMenuOwner = owner;
            // Placed beside its owner button at the bar's right edge, and the press watch starts.
            menu.ShowBeside(owner, RightEdge);
            _pressWatch.Resume();
        }

        private void HideMenu(JigArrowMenu menu, bool immediate = false)
        {
            menu.Hide(immediate);
            // The record is cleared only for the tracked menu, so hiding some other menu leaves it
            // alone.
            if (_shownMenu == menu)
            {
                _shownMenu = null;
                _shownMenuOwner = null;
            }
        }

        private void SetMenuShown(JigArrowMenu menu, JigToggleButton owner, bool isShown)
        {
            if (isShown)
            {
                ShowMenu(menu, owner);
                return;
            }

            HideMenu(menu);
        }

        private void HideMenus(bool immediate)
        {
            // Includes the staff menu, whose Hidden event also closes the staff cards.
            foreach (var menu in new[] { _addMenu, _viewJigMenu, _helpMenu, _staffMenu })
            {
                HideMenu(menu, immediate);
            }
        }

        // A press outside the open menu and its owner button closes the menu. A press
        // on the owner is left to the owner, which does the toggling itself.
        private void HideMenuUnlessOn(Vector2 clickPoint)
        {
            // During a tutorial presses never close the menu, so a tutorial step can keep it open.
            if (_shownMenu == null || IsTutorial)
            {
                return;
            }

            if (_shownMenu.ContainsPanelPoint(clickPoint) || _shownMenuOwner.worldBound.Contains(clickPoint))
            {
                return;
            }

            // Switched off with notify, so the owner's handler closes the menu and clears the
            // record.
            SetSelected(_shownMenuOwner, false, notify: true);
        }

        private void HideOnPressElsewhere()
        {
            // Presses are handled only while the bar is shown, and only on the frame the left
            // button goes down.
            if (IsShown && Input.GetMouseButtonDown(0))
            {
                var clickPoint = ScreenToPanel(Input.mousePosition);
                HideARDisabledHintUnlessOn(clickPoint);
                HideMenuUnlessOn(clickPoint);
            }

            // Pauses once there is no menu and no disabled hint left to dismiss, so the poll stops
            // running for nothing.
            if (_shownMenu == null && !IsARDisabledHintOn)
            {
                _pressWatch.Pause();
            }
        }

        private Vector2 ScreenToPanel(Vector2 screenPoint)
        {
            // Screen positions count up from the bottom edge; the panel's origin is top-left.
            return panel != null
                ? RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPoint.x, Device.Screen.height - screenPoint.y))
                : screenPoint;
        }

        #endregion

        /// <summary>
        /// False whenever the UI controller or its tutorial controller is missing.
        /// </summary>
        private static bool IsTutorial => UIController.Instance != null
                                          && UIController.Instance.TutoController != null
                                          && UIController.Instance.TutoController.IsTutorial;
        private static void SetDisplayed(VisualElement element, bool displayed)
        {
            // Toggled through inline display, so a hidden element takes up no space in the layout.
            element.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged with its type and name, clears _controlsReady and is
            // still returned as null. Callers must not use it before checking readiness.
            var element = this.Q<T>(name);
            if (element == null)
            {
                _controlsReady = false;
                Debug.LogError($"NavigationBarPanel: NavigationBar.uxml has no {typeof(T).Name} named \"{name}\".");
            }

            return element;
        }

        /// <summary>
        /// Each mode other than None matches one card class that reveals its controls.
        /// </summary>
        private enum ExplodeMode
        {
            None = 0,
            Centre = 1,
            Axis = 2,
            Grid = 3,
        }
    }
}
