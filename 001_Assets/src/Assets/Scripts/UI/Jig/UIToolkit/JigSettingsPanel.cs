/*
 * Runs the jig settings drawer, built with UI Toolkit, which edits the loaded jig's metadata
 * (name, description, tags, category, copy permission, pull-apart) and its scene settings
 * (background colour, step controls, action effects, explode, optimisation). The constructor finds
 * every named element in the UXML. Only if all are found does it set _controlsReady and wire the
 * handlers. Show lays the drawer out beside the navigation bar, then Init copies the current
 * DataManager values into the controls while _initialising is set. The commit and change handlers
 * write user edits straight back to DataManager, and app events, subscribed while the panel is
 * attached, refresh the controls. Opening and closing is a translate-based slide of the drawer
 * with a scrim that fades alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Analytics;
using QuanoRen.Core.Authorization;
using QuanoRen.Core.Authorization.Tenant;
using QuanoRen.Core.Data;
using QuanoRen.Core.ServerResponse;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Most public members do nothing when _controlsReady is false, so a UXML missing any required
    /// element leaves an inert panel rather than throwing.
    /// </summary>
    public class JigSettingsPanel : JigPanel
    {
        /// <summary>
        /// Content controls, assigned by QueryContentControls; each one is non-null whenever
        /// _controlsReady is true.
        /// </summary>
        private JigTextField _nameField;
        private JigTextArea _descriptionField;
        private JigTextField _tagsField;
        private JigTextField _categoryField;
        private VisualElement _thumbnail;
        private Label _thumbnailName;
        private JigSpinner _thumbnailSpinner;
        private JigButton _replaceThumbnailButton;
        private VisualElement _backgroundColourSwatch;
        private JigTextField _backgroundColourHex;
        private VisualElement _optimizeRow;
        private JigSwitch _optimizeSwitch;
        private VisualElement _optimizeWarning;
        private JigLink _optimizeWarningLink;
        private JigSwitch _hideStepControlsSwitch;
        private VisualElement _autoplayRow;
        private JigIconButton _autoplayButton;
        private JigSwitch _allowExplodeSwitch;
        private JigSwitch _hideActionEffectsSwitch;
        private JigSwitch _allowCopySwitch;
        private VisualElement _copyPermissionRow;
        private JigDropdown _copyPermissionDropdown;
        private JigSwitch _pullApartSwitch;
        private JigButton _saveCopyButton;
        private JigButton _shareButton;

        /// <summary>
        /// Sent as the origin of analytics events and of SaveCopyOfJig calls made from this panel.
        /// </summary>
        private const string ANALYTICS_ORIGIN = "JigSettingsPanel";
        /// <summary>
        /// Feature-gate key passed to the upgrade popup when a gated copy-permission option is
        /// clicked.
        /// </summary>
        private const string COPY_PERMISSION_FEATURE_GATE = "SettingsCopyPermission";

        /// <summary>
        /// Index i of the dropdown maps to element i of this list. owner_user is left out because
        /// "not copyable" is shown by the allow-copy switch being off.
        /// </summary>
        private List<JigMetaData.CopyPermissions> _copyPermissionOptions;
        /// <summary>
        /// True only while Init runs. Every commit and change handler returns early while it is
        /// set, so filling the controls is never written back to DataManager or logged as a user
        /// edit.
        /// </summary>
        private bool _initialising;
        /// <summary>
        /// Stops a second save-copy request while one is in progress; either SaveCopyOfJig callback
        /// clears it.
        /// </summary>
        private bool _openingCopyPopup;

        // A freshly captured thumbnail, shown once its upload has finished.
        private Texture2D _pendingThumbnail;

        // Hint popups, created on first use and anchored to their info buttons.
        private readonly Dictionary<string, HintPanel> _hints = new Dictionary<string, HintPanel>();
        /// <summary>
        /// With no hint UXML, HintsAvailable is false and every info button is hidden.
        /// </summary>
        private readonly VisualTreeAsset _hintUXML;
        /// <summary>
        /// Element the hint panels are anchored into; it defaults to this panel when none is given.
        /// </summary>
        private readonly VisualElement _hintHost;

        /// <summary>
        /// Screen x where the drawer clip starts. UpdateLeftOffset changes it only when the
        /// navigation bar reports a positive right edge, so otherwise it keeps its last value.
        /// </summary>
        public float LeftOffset { get; set; }

        /// <summary>
        /// Length of both the slide-in and the slide-out.
        /// </summary>
        private const int SLIDE_DURATION_MS = 300;
        private readonly VisualElement _drawerClip;
        private readonly VisualElement _drawer;
        private readonly VisualElement _scrim;
        private readonly JigIconButton _closeButton;
        private readonly JigTag _freePlanTag;
        private readonly ScrollView _body;
        /// <summary>
        /// Set once in the constructor and never changed, so a panel that failed to find its
        /// elements stays inert for its whole life.
        /// </summary>
        private readonly bool _controlsReady;
        /// <summary>
        /// The running slide animation and a scheduled slide-in retry; CancelSlide clears both.
        /// </summary>
        private ValueAnimation<float> _slideAnimation;
        private IVisualElementScheduledItem _pendingSlide;

        // Extra distance the drawer travels past the screen's left edge; set by
        // SlideOutToScreenEdge and cleared again by ApplyGutter.
        private float _slideOutOvershoot;

        public JigSettingsPanel(VisualTreeAsset uxml, VisualTreeAsset hintUXML, VisualElement hintHost = null)
            : base(uxml, false)
        {
            _hintUXML = hintUXML;
            // Hints fall back to anchoring inside the panel itself.
            _hintHost = hintHost ?? this;

            _drawerClip = this.Q<VisualElement>("DrawerClip");
            _drawer = this.Q<VisualElement>("Drawer");
            _scrim = this.Q<VisualElement>("Scrim");
            _closeButton = this.Q<JigIconButton>("CloseButton");
            _freePlanTag = this.Q<JigTag>("FreePlanTag");
            _body = this.Q<ScrollView>("Body");

            // The && chain short-circuits, so QueryContentControls runs only when the drawer
            // elements exist. On failure some content fields may stay null, which is why callers
            // check _controlsReady rather than the fields.
            _controlsReady = _drawerClip != null && _drawer != null && _scrim != null &&
                             _closeButton != null && _freePlanTag != null && _body != null &&
                             QueryContentControls();
            if (!_controlsReady)
            {
                Debug.LogError($"{nameof(JigSettingsPanel)}: required elements not found in UXML");
                // Returning here skips stretching, picking mode and every handler registration, so
                // nothing in the panel reacts to input.
                return;
            }

            // Fills the parent so the scrim and drawer clip can be positioned against the whole
            // screen.
            this.StretchToParentSize();
            // The panel itself lets pointer events fall through; only its children catch them.
            pickingMode = PickingMode.Ignore;

            // Re-apply the gutter once a layout change has resolved.
            RegisterCallback<GeometryChangedEvent>(_ => schedule.Execute(ApplyLeftOffset));

            // Placeholders and dropdown options are set once here; Init later fills in the per-jig
            // values.
            ConfigureControls();
            RegisterEventHandlers();
            RegisterSectionToggles();
            // Hiding immediately on detach cancels any running slide so it does not keep driving a
            // panel that has been removed. RegisterEventHandlers adds a second detach callback
            // that unsubscribes app events.
            RegisterCallback<DetachFromPanelEvent>(_ => Hide(true));
        }

        // Makes each section collapse and expand when its header is clicked.
        private void RegisterSectionToggles()
        {
            // The names must match UXML element names; a missing pair only logs a warning.
            RegisterSectionToggle("JigInfoSection", "JigInfoHeader");
            RegisterSectionToggle("GeneralSection", "GeneralHeader");
            RegisterSectionToggle("TeamAccessSection", "TeamAccessHeader");
            RegisterSectionToggle("AvpSection", "AvpHeader");
        }

        /// <summary>
        /// Collapsing works by toggling a USS class on the section, so the stylesheet decides how a
        /// collapsed section looks.
        /// </summary>
        private void RegisterSectionToggle(string sectionName, string headerName)
        {
            var section = this.Q<VisualElement>(sectionName);
            var header = this.Q<VisualElement>(headerName);
            if (section == null || header == null)
            {
                // Leaves the section permanently expanded with no control to collapse it.
                Debug.LogWarning($"{nameof(JigSettingsPanel)}: section '{sectionName}' is not collapsible; its section or header element is missing.");
                return;
            }

            header.RegisterCallback<ClickEvent>(_ =>
            {
                // Called before the class toggle so that OwnedUI learns the layout is about to
                // shift.
                OwnedUI.ContentMoved();
                section.ToggleInClassList("jig-settings__section--collapsed");
            });
        }

        /// <summary>
        /// Shows the drawer, positioned beside the navigation bar.
        /// </summary>
        public void Show()
        {
            // Order matters here. The offset is refreshed before the clip and scrim are displayed,
            // ApplyGutter runs once they are visible, and Init fills the controls before
            // base.Show, so the drawer opens showing the current jig's values.
            if (!_controlsReady) return;

            UpdateLeftOffset();
            _scrim.style.display = DisplayStyle.Flex;
            _drawerClip.style.display = DisplayStyle.Flex;
            // On the first show the drawer may not have a width yet; ApplyGutter then leaves the
            // scrim alone, and the GeometryChanged callback re-applies it once layout resolves.
            ApplyGutter();
            Init();
            base.Show();
        }

        /// <summary>
        /// Reached from geometry changes and device-orientation events. The gutter is applied only
        /// while shown, because a hidden panel's clip is not displayed.
        /// </summary>
        private void ApplyLeftOffset()
        {
            UpdateLeftOffset();
            if (IsShown)
            {
                ApplyGutter();
            }
        }

        /// <summary>
        /// Adapts ApplyLeftOffset to EventManager's two-argument listener signature.
        /// </summary>
        private void OnLayoutEdgesChanged(object target, object data)
        {
            ApplyLeftOffset();
        }

        // The drawer clip is positioned clear of the navigation bar, and the scrim
        // covers the rest of the screen to the right of the drawer.
        private void ApplyGutter()
        {
            // Resets any widening left by SlideOutToScreenEdge: the clip returns to LeftOffset
            // with auto width, the drawer sits at the clip's left, and the overshoot is cleared.
            _drawerClip.style.left = LeftOffset;
            _drawerClip.style.width = StyleKeyword.Auto;
            _drawer.style.left = 0f;
            _slideOutOvershoot = 0f;

            // The drawer's width is unknown until it has laid out; until then the
            // scrim is left as it is.
            float width = _drawer.resolvedStyle.width;
            if (float.IsNaN(width) || width <= 0f) return;
            // Example: LeftOffset 80 and a drawer width of 360 put the scrim's left edge at 440,
            // just right of the drawer.
            _scrim.style.left = LeftOffset + width;
        }

        private void UpdateLeftOffset()
        {
            // No UIManager or navigation bar leaves LeftOffset unchanged.
            var navigationBar = JigSingleton<UIManager>.Instance != null
                ? JigSingleton<UIManager>.Instance.NavigationBar
                : null;
            if (navigationBar == null) return;

            // The drawer starts at the navigation bar's right edge.
            var rightEdge = navigationBar.RightEdge;
            // A zero or negative edge, as can happen before the bar has laid out, is ignored, so
            // the previous offset stays.
            if (rightEdge > 0) LeftOffset = rightEdge;
        }

        public string NameText
        {
            // Reads return an empty string and writes are dropped while the controls are missing.
            get => _controlsReady ? _nameField.Value : string.Empty;
            set { if (_controlsReady) _nameField.Value = value; }
        }

        /// <summary>
        /// Adjusts controls to the current tenant's capabilities.
        /// </summary>
        public void SetUIForTenant()
        {
            if (!_controlsReady) return;
            // Only the save-copy button depends on the tenant here; Init also applies this same
            // check each time the panel is shown.
            SetDisplayed(_saveCopyButton, JigSingleton<AccountManager>.Instance.CopyJigsAllowed);
        }

        public void SetThumbnail(Texture2D thumbnail)
        {
            // A null texture is ignored, so the current thumbnail stays.
            if (!_controlsReady || thumbnail == null)
            {
                return;
            }

            _thumbnail.style.backgroundImage = new StyleBackground(thumbnail);
        }

        private void ShowPlaceholderThumbnail()
        {
            // StyleKeyword.Null removes the inline background image, so the stylesheet's own value
            // applies again.
            _thumbnail.style.backgroundImage = StyleKeyword.Null;
        }

        /// <summary>
        /// Starts by clearing the shown and pending thumbnails so an older jig's image never
        /// lingers. The offline demo loads the icon from resources by jig id. Online, it skips
        /// empty or placeholder URLs and downloads the icon instead.
        /// </summary>
        private void LoadThumbnail()
        {
            ShowPlaceholderThumbnail();
            _pendingThumbnail = null;

            var metaData = DataManager.JigMetaData;
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                var offlineThumbnail = FileIOCore.LoadJigIconFromResource(metaData.Id);
                if (offlineThumbnail != null)
                {
                    SetThumbnailTexture(offlineThumbnail);
                }
                return;
            }

            if (string.IsNullOrEmpty(metaData.ThumbnailURL) || metaData.ThumbnailURL.Contains("placeholder"))
            {
                return;
            }

            // Captured before the download so the callback can drop the result if a different jig
            // has loaded meanwhile.
            var requestedJigId = metaData.Id;
            JigSingleton<ServerManager>.Instance.DownloadJigIcon(requestedJigId, metaData.ThumbnailURL, texture =>
            {
                if (texture != null && JigSingleton<DataManager>.Instance.JigIdMatches(requestedJigId))
                {
                    SetThumbnailTexture(texture);
                }
            });
        }

        private void SetThumbnailTexture(Texture texture)
        {
            // Textures that are not Texture2D are ignored, since StyleBackground is built from a
            // Texture2D here.
            if (texture is Texture2D typedTexture)
            {
                SetThumbnail(typedTexture);
            }
        }

        #region Controls Init

        /// <summary>
        /// Returns true only if every queried control is found; the names must match the UXML
        /// element names.
        /// </summary>
        private bool QueryContentControls()
        {
            _nameField = this.Q<JigTextField>("NameField");
            _descriptionField = this.Q<JigTextArea>("DescriptionField");
            _tagsField = this.Q<JigTextField>("TagsField");
            _categoryField = this.Q<JigTextField>("CategoryField");
            _thumbnail = this.Q<VisualElement>("Thumbnail");
            _thumbnailName = this.Q<Label>("ThumbnailName");
            _thumbnailSpinner = this.Q<JigSpinner>("ThumbnailSpinner");
            _replaceThumbnailButton = this.Q<JigButton>("ReplaceThumbnailButton");
            _backgroundColourSwatch = this.Q<VisualElement>("BackgroundColourSwatch");
            _backgroundColourHex = this.Q<JigTextField>("BackgroundColourHex");
            _optimizeRow = this.Q<VisualElement>("OptimizeRow");
            _optimizeSwitch = this.Q<JigSwitch>("OptimizeSwitch");
            _optimizeWarning = this.Q<VisualElement>("OptimizeWarning");
            _optimizeWarningLink = this.Q<JigLink>("OptimizeWarningLink");
            _hideStepControlsSwitch = this.Q<JigSwitch>("HideStepControlsSwitch");
            _autoplayRow = this.Q<VisualElement>("AutoplayRow");
            _autoplayButton = this.Q<JigIconButton>("AutoplayButton");
            _allowExplodeSwitch = this.Q<JigSwitch>("AllowExplodeSwitch");
            _hideActionEffectsSwitch = this.Q<JigSwitch>("HideActionEffectsSwitch");
            _allowCopySwitch = this.Q<JigSwitch>("AllowCopySwitch");
            _copyPermissionRow = this.Q<VisualElement>("CopyPermissionRow");
            _copyPermissionDropdown = this.Q<JigDropdown>("CopyPermissionDropdown");
            _pullApartSwitch = this.Q<JigSwitch>("PullApartSwitch");
            _saveCopyButton = this.Q<JigButton>("SaveCopyButton");
            _shareButton = this.Q<JigButton>("ShareButton");

            return _nameField != null && _descriptionField != null && _tagsField != null && _categoryField != null &&
                   _thumbnail != null && _thumbnailName != null && _thumbnailSpinner != null && _replaceThumbnailButton != null &&
                   _backgroundColourSwatch != null && _backgroundColourHex != null &&
                   _optimizeRow != null && _optimizeSwitch != null && _optimizeWarning != null && _optimizeWarningLink != null &&
                   _hideStepControlsSwitch != null && _autoplayRow != null && _autoplayButton != null &&
                   _allowExplodeSwitch != null && _hideActionEffectsSwitch != null && _allowCopySwitch != null &&
                   _copyPermissionRow != null && _copyPermissionDropdown != null && _pullApartSwitch != null &&
                   _saveCopyButton != null && _shareButton != null;
        }

        // Static placeholders and the static copy permission options - set once at
        // construction.
        private void ConfigureControls()
        {
            // Placeholders stay fixed; Init overwrites only the values.
            _nameField.Placeholder = "Jig name";
            _tagsField.Placeholder = "Tags (separated by commas)";
            _categoryField.Placeholder = "Category";

            _optimizeWarningLink.Text = "Learn more";

            // highest-first, so the most permissive option is selected by default
            _copyPermissionOptions = Enum.GetValues(typeof(JigMetaData.CopyPermissions))
                .Cast<JigMetaData.CopyPermissions>()
                .Reverse()
                .Where(permission => permission != JigMetaData.CopyPermissions.owner_user)
                .ToList();
            // Display strings are built in the same order as _copyPermissionOptions, so a dropdown
            // index is also a list index.
            _copyPermissionDropdown.SetOptions(_copyPermissionOptions.Select(permission => permission.ToDisplayString()).ToList());

            // The spinner starts stopped; OnThumbnailTaken starts it and OnThumbnailUploaded stops
            // it.
            _thumbnailSpinner.Stop(true);
        }

        private void RegisterEventHandlers()
        {
            // Both the close button and a click on the scrim go through RequestClose, which asks
            // the navigation bar to hide the panel rather than hiding it here.
            _closeButton.clicked += RequestClose;
            _scrim.RegisterCallback<ClickEvent>(_ => RequestClose());

            // A custom scrollbar is added to the ScrollView's hierarchy, and each scroll tells
            // OwnedUI that content moved.
            var scrollbar = new JigScrollbar(_body);
            scrollbar.Scrolled += OwnedUI.ContentMoved;
            _body.hierarchy.Add(scrollbar);

            // Text fields commit when editing ends, not on each keystroke, while the name is
            // mirrored live into the thumbnail caption as it is typed.
            RegisterTextCommit(_nameField, CommitName);
            _nameField.OnValueChanged += newValue => _thumbnailName.text = newValue;
            RegisterTextCommit(_tagsField, CommitTags);
            RegisterTextCommit(_categoryField, CommitCategory);
            RegisterTextCommit(_backgroundColourHex, CommitBackgroundColour);

            // The description is a text area, so it commits on focus loss rather than through
            // RegisterTextCommit.
            _descriptionField.RegisterCallback<FocusOutEvent>(_ => CommitDescription(_descriptionField.Value));

            _replaceThumbnailButton.clicked += OnReplaceThumbnailClicked;
            _backgroundColourSwatch.RegisterCallback<ClickEvent>(_ => OnBackgroundColourClicked());
            _autoplayButton.clicked += OnAutoplayClicked;
            // Opens the optimisation help article in the external browser.
            _optimizeWarningLink.clicked += () => OpenUrlWrapper.OpenUrl("https://www.vendor.example/help-center/3d-model-optimization?utm_source=internal-app&utm_campaign=help&utm_medium=app&utm_content=Tooltips");
            _saveCopyButton.clicked += OnSaveCopyClicked;
            _shareButton.clicked += OnShareClicked;

            // Init sets these switches with SetValueWithoutNotify, so these callbacks fire only
            // for user changes or notifying sets.
            _optimizeSwitch.RegisterValueChangedCallback(evt => OnOptimizeChanged(evt.newValue));
            _hideStepControlsSwitch.RegisterValueChangedCallback(evt => OnHideStepControlsChanged(evt.newValue));
            _allowExplodeSwitch.RegisterValueChangedCallback(evt => OnAllowExplodeChanged(evt.newValue));
            _hideActionEffectsSwitch.RegisterValueChangedCallback(evt => OnHideActionEffectsChanged(evt.newValue));
            _allowCopySwitch.RegisterValueChangedCallback(evt => OnAllowCopyChanged(evt.newValue));
            _pullApartSwitch.RegisterValueChangedCallback(evt => OnPullApartChanged(evt.newValue));

            // Selection changes store the chosen permission; clicks on gated options open the
            // upgrade popup instead.
            _copyPermissionDropdown.OnSelectionChanged += OnCopyPermissionChanged;
            _copyPermissionDropdown.OnFeatureGateClicked += OnCopyPermissionGateClicked;

            _freePlanTag.RegisterCallback<ClickEvent>(_ => OnFreePlanTagClicked());

            RegisterInfoButtons();

            // App events are tied to attachment, so EventManager holds no handlers of a detached
            // panel.
            RegisterCallback<AttachToPanelEvent>(_ => SubscribeToAppEvents());
            RegisterCallback<DetachFromPanelEvent>(_ => UnsubscribeFromAppEvents());
        }

        private void RegisterTextCommit(JigTextField field, System.Action<string> commit)
        {
            // With EndEditOnSubmit set, pressing submit ends the edit and so triggers the commit.
            field.EndEditOnSubmit = true;
            // The commit reads field.Value when the edit ends, not the value at registration.
            field.OnEditEnded += () => commit(field.Value);
        }

        private void SubscribeToAppEvents()
        {
            // A newly created jig is handled exactly like a loaded one.
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.NewJigCreated, OnJigLoaded);
            EventManager.StartListening(Events.JigMetaDataUpdated, OnJigMetaDataUpdated);
            EventManager.StartListening(Events.UploadThumbnailFinished, OnThumbnailUploaded);
            EventManager.StartListening(Events.ThumbnailTaken, OnThumbnailTaken);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            EventManager.StartListening(Events.JigSaved, OnJigSaved);
            EventManager.StartListening(Events.DeviceOrientationChanged, OnLayoutEdgesChanged);

            // JigPerformance is looked up at attach time; if it is missing then, optimisation
            // toggles from it are not received for this attachment.
            if (JigSingleton<DataManager>.Instance != null && JigSingleton<DataManager>.Instance.JigPerformance != null)
            {
                JigSingleton<DataManager>.Instance.JigPerformance.ToggleMovoJigSettingsPanel += ToggleMovoOptimization;
            }
        }

        /// <summary>
        /// Mirrors SubscribeToAppEvents so every listener added on attach is removed on detach.
        /// </summary>
        private void UnsubscribeFromAppEvents()
        {
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.NewJigCreated, OnJigLoaded);
            EventManager.StopListening(Events.JigMetaDataUpdated, OnJigMetaDataUpdated);
            EventManager.StopListening(Events.UploadThumbnailFinished, OnThumbnailUploaded);
            EventManager.StopListening(Events.ThumbnailTaken, OnThumbnailTaken);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            EventManager.StopListening(Events.JigSaved, OnJigSaved);
            EventManager.StopListening(Events.DeviceOrientationChanged, OnLayoutEdgesChanged);

            if (JigSingleton<DataManager>.Instance != null && JigSingleton<DataManager>.Instance.JigPerformance != null)
            {
                JigSingleton<DataManager>.Instance.JigPerformance.ToggleMovoJigSettingsPanel -= ToggleMovoOptimization;
            }
        }

        private void Init()
        {
            // With no DataManager nothing is filled in and the controls keep their previous
            // values.
            if (JigSingleton<DataManager>.Instance == null) return;

            _initialising = true;
            var metaData = DataManager.JigMetaData;
            var sceneData = JigSingleton<DataManager>.Instance.JigData.JigSceneData;

            _nameField.Value = metaData.ProjectName;
            _thumbnailName.text = metaData.ProjectName;
            _descriptionField.Value = metaData.ProjectDescription;
            // Tags are joined with a bare comma, and CommitTags trims each piece, so ["a","b"]
            // shows as "a,b" and commits back as the same list.
            _tagsField.Value = string.Join(",", metaData.Tags.ToArray());
            // Only the first category is shown or edited; a null or empty list shows an empty
            // field.
            _categoryField.Value = metaData.Categories?.FirstOrDefault() ?? string.Empty;

            // Updates the swatch and hex text only; nothing is written back to the scene data.
            SetBackgroundColour(sceneData.BackgroundColor);

            _allowExplodeSwitch.SetValueWithoutNotify(sceneData.PlaybackData.AllowJigViewExplode);
            // The optimisation warning is visible exactly when exploding is allowed;
            // OnAllowExplodeChanged keeps the same rule.
            SetDisplayed(_optimizeWarning, sceneData.PlaybackData.AllowJigViewExplode);

            _hideStepControlsSwitch.SetValueWithoutNotify(sceneData.UISettings.StepControlsHidden);
            // The switch shows the inverse of ActionEffectEnabled, because it means "hide".
            _hideActionEffectsSwitch.SetValueWithoutNotify(!sceneData.UISettings.ActionEffectEnabled);

            _pullApartSwitch.SetValueWithoutNotify(metaData.Features.PullApart);
            // An unsupported jig still shows its stored pull-apart value, but the switch cannot be
            // changed.
            _pullApartSwitch.SetEnabled(metaData.PullApartSupported);

            InitOptimizeSwitch(metaData);
            InitCopyPermissions(metaData);

            // The property pattern needs a non-null tenant with a non-null OverLimitWarning
            // reporting not over the limit; a null tenant or a null warning leaves sharing
            // disabled.
            _shareButton.SetEnabled(JigSingleton<AccountManager>.Instance.CurrentTenant is { OverLimitWarning: { IsOverJigLimit: false } });
            SetDisplayed(_saveCopyButton, JigSingleton<AccountManager>.Instance.CopyJigsAllowed);

            // The autoplay row is hidden on the Iphone and IphoneX device categories and shown on
            // all others.
            SetDisplayed(_autoplayRow, JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Iphone &&
                                        JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.IphoneX);

            // This runs after the save-copy display was set above, so in the offline demo it
            // overrides the tenant check.
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                SetDisplayed(_saveCopyButton, false);
                SetDisplayed(_shareButton, false);
            }

            SetFreePlanTagVisible(JigSingleton<AccountManager>.Instance.IsFreeTier && !JigSingleton<GameManager>.Instance.AnyIPhone());

            _initialising = false;
        }

        /// <summary>
        /// A null tenant counts as not allowed. When the row is hidden, the switch keeps whatever
        /// state it had.
        /// </summary>
        private void InitOptimizeSwitch(JigMetaData metaData)
        {
            var allowMovoJigs = JigSingleton<AccountManager>.Instance.CurrentTenant?.Subscription.AllowMovoJigs == true;
            SetDisplayed(_optimizeRow, allowMovoJigs);
            if (!allowMovoJigs) return;

            _optimizeSwitch.SetEnabled(metaData.MovoSupported);
            _optimizeSwitch.SetValueWithoutNotify(metaData.MovoEnabled);
        }

        private void InitCopyPermissions(JigMetaData metaData)
        {
            // owner_user means only the owner may copy, which the UI shows as the allow-copy
            // switch being off.
            var allowCopy = metaData.CopyableByPermission != JigMetaData.CopyPermissions.owner_user;
            _allowCopySwitch.SetValueWithoutNotify(allowCopy);
            SetDisplayed(_copyPermissionRow, allowCopy);

            if (allowCopy)
            {
                // A permission missing from the options gives -1, and the dropdown then keeps its
                // previous selection.
                var permissionIndex = _copyPermissionOptions.IndexOf(metaData.CopyableByPermission);
                if (permissionIndex >= 0)
                {
                    _copyPermissionDropdown.SelectOption(permissionIndex);
                }
            }

            // Permissions restricted by the tenant are both disabled and marked feature-gated, so
            // clicking them raises OnFeatureGateClicked. A null tenant or list gates nothing.
            var restricted = JigSingleton<AccountManager>.Instance.CurrentTenant?.RestrictedJigCopyableByTypes;
            for (var i = 0; i < _copyPermissionOptions.Count; ++i)
            {
                var gated = restricted != null && restricted.Contains(_copyPermissionOptions[i]);
                _copyPermissionDropdown.SetOptionDisabled(i, gated);
                _copyPermissionDropdown.SetOptionFeatureGated(i, gated);
            }
        }

        #endregion

        #region Controls Handlers

        private void OnFreePlanTagClicked()
        {
            // The empty key opens the generic upgrade popup, unlike the copy-permission gate,
            // which passes its own key.
            JigSingleton<UI.UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "");
            JigAnalytics.LogFreePlanTagClicked(ANALYTICS_ORIGIN);
        }

        private void OnCopyPermissionGateClicked(int index)
        {
            JigSingleton<UI.UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, COPY_PERMISSION_FEATURE_GATE);
        }

        /// <summary>
        /// The name is sanitised for JSON and trimmed before being stored. A current name of
        /// "Untitled" logs the edit as a name being added; any other name logs it as a change.
        /// </summary>
        private void CommitName(string input)
        {
            if (_initialising) return;

            input = input.SanitizeForJson().Trim();
            if (DataManager.JigMetaData.ProjectName == "Untitled")
            {
                JigAnalytics.LogJigNameAdded(input);
            }
            else
            {
                JigAnalytics.LogJigNameChanged(input);
            }
            DataManager.JigMetaData.ProjectName = input;
        }

        /// <summary>
        /// Unlike the name, the description is not trimmed. It logs as added when the stored
        /// description was null or empty.
        /// </summary>
        private void CommitDescription(string input)
        {
            if (_initialising) return;

            input = input.SanitizeForJson();
            if (string.IsNullOrEmpty(DataManager.JigMetaData.ProjectDescription))
            {
                JigAnalytics.LogJigDescriptionAdded(input);
            }
            else
            {
                JigAnalytics.LogJigDescriptionChanged(input);
            }
            DataManager.JigMetaData.ProjectDescription = input;
        }

        /// <summary>
        /// Example: "a, b ,c" is stored as ["a","b","c"]. An empty field splits into one empty
        /// string, so the stored list holds a single empty tag.
        /// </summary>
        private void CommitTags(string input)
        {
            if (_initialising) return;

            input = input.SanitizeForJson();
            var tags = input.Split(',').Select(tag => tag.Trim()).ToList();
            if (DataManager.JigMetaData.Tags.IsNullOrEmpty())
            {
                JigAnalytics.LogJigTagsAdded(tags);
            }
            else
            {
                JigAnalytics.LogJigTagsChanged(tags);
            }
            DataManager.JigMetaData.Tags = tags;
        }

        /// <summary>
        /// The emptiness check runs before trimming, so a whitespace-only input is stored as one
        /// empty category. A truly empty input clears the existing list, if there is one.
        /// </summary>
        private void CommitCategory(string input)
        {
            if (_initialising) return;

            input = input.SanitizeForJson();
            if (string.IsNullOrEmpty(input))
            {
                DataManager.JigMetaData.Categories?.Clear();
                return;
            }

            DataManager.JigMetaData.Categories = new List<string> { input.Trim() };
        }

        private void OnReplaceThumbnailClicked()
        {
            // Widens the drawer clip first, so any slide-out that follows carries the drawer off
            // the screen's left edge rather than stopping at the navigation bar.
            SlideOutToScreenEdge();
            JigSingleton<UI.UIController>.Instance.MainCanvasController.ThumbnailOverlayController.Show(_ =>
            {
                // The overlay's hide callback clears its own OnHideAction so it does not run again
                // on a later hide.
                JigSingleton<UI.UIController>.Instance.MainCanvasController.ThumbnailOverlayController.OnHideAction = null;
            });
        }

        /// <summary>
        /// Display only. ToHtmlStringRGB drops alpha, so the hex field always shows "#RRGGBB".
        /// </summary>
        private void SetBackgroundColour(Color colour)
        {
            _backgroundColourSwatch.style.backgroundColor = colour;
            _backgroundColourHex.Value = "#" + ColorUtility.ToHtmlStringRGB(colour);
        }

        /// <summary>
        /// Accepts 3 or 6 hex digits, with or without '#'. Example: "f80" parses, is stored, and
        /// the field redraws as "#FF8800". Any other input puts the stored colour back into the
        /// field.
        /// </summary>
        private void CommitBackgroundColour(string input)
        {
            if (_initialising) return;

            var hex = input.Trim().TrimStart('#');
            if ((hex.Length == 3 || hex.Length == 6) && ColorUtility.TryParseHtmlString("#" + hex, out var colour))
            {
                ApplyBackgroundColour(colour);
            }
            else
            {
                SetBackgroundColour(JigSingleton<DataManager>.Instance.JigData.JigSceneData.BackgroundColor);
            }
        }

        /// <summary>
        /// Shared by the hex field and the colour picker callback; it writes the scene data,
        /// refreshes the swatch and hex text, and recolours the camera background.
        /// </summary>
        private void ApplyBackgroundColour(Color colour)
        {
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.BackgroundColor = colour;
            SetBackgroundColour(colour);
            JigSingleton<GameManager>.Instance.SetCameraBackgroundColor(colour);
        }

        private void OnBackgroundColourClicked()
        {
            // The picker is placed at the middle of the swatch's right edge, converted from panel
            // to screen coordinates.
            var swatchBounds = _backgroundColourSwatch.worldBound;
            var swatchPosition = PanelPositioner.PanelToScreenPosition(
                panel, new Vector2(swatchBounds.xMax, swatchBounds.center.y));

            var picker = JigSingleton<UI.UIController>.Instance.MainCanvasController.GenericColorPicker;
            picker.Show(swatchPosition, hideOnExternClick: true, ApplyBackgroundColour,
                initialColor: JigSingleton<DataManager>.Instance.JigData.JigSceneData.BackgroundColor,
                owner: this);

            LiftAboveDrawerScrim(picker.gameObject);
            // Registered as an anchored owned popup, alive while the picker is still owned by this
            // panel and dismissed with picker.Hide.
            OwnedUI.Add(picker,
                isAlive: () => picker != null && picker.IsOwnedBy(this),
                dismiss: _ => picker.Hide(),
                OwnedUIRules.Anchored);

            JigAnalytics.LogBackgroundColorButtonClicked();
        }

        private static void SetDisplayed(VisualElement element, bool displayed)
        {
            element.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // A popup that carries its own canvas is sorted on its own, so it shows
        // above the drawer's scrim.
        private static void LiftAboveDrawerScrim(GameObject popup)
        {
            // Popups without their own Canvas are left as they are.
            if (popup.TryGetComponent<Canvas>(out var canvas))
            {
                canvas.overrideSorting = true;
            }
        }

        private void OnOptimizeChanged(bool value)
        {
            if (_initialising) return;

            // Turning optimisation on enables Movo, opens the performance panel, saves the jig and
            // closes this drawer. Turning it off only disables Movo.
            if (value)
            {
                JigSingleton<DataManager>.Instance.JigPerformance.EnableMovo();
                JigSingleton<UI.UIController>.Instance.MainCanvasController.PerformancePanelController.Show();
                JigSingleton<GameManager>.Instance.SaveJig(null, true, true);
                RequestClose();
            }
            else
            {
                JigSingleton<DataManager>.Instance.JigPerformance.DisableMovo();
            }
        }

        /// <summary>
        /// Called through JigPerformance's ToggleMovoJigSettingsPanel event. It changes only the
        /// controls, without notifying, so OnOptimizeChanged and OnAllowExplodeChanged do not run
        /// and the scene data's explode flag is not touched here.
        /// </summary>
        public void ToggleMovoOptimization(bool value)
        {
            if (!_controlsReady) return;

            _optimizeSwitch.SetValueWithoutNotify(value);
            if (value)
            {
                SetDisplayed(_optimizeWarning, false);
                _allowExplodeSwitch.SetValueWithoutNotify(false);
            }
        }

        private void OnHideStepControlsChanged(bool value)
        {
            if (_initialising) return;
            // Written straight to the scene's UI settings; nothing else needs refreshing here.
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.StepControlsHidden = value;
        }

        private void OnAutoplayClicked()
        {
            var popup = JigSingleton<UI.UIController>.Instance.MainCanvasController.AutoPlayPopupController;
            popup.Show();
            LiftAboveDrawerScrim(popup.gameObject);
            // Registered with OwnedUIRules.CloseOnHide and counted as alive while its GameObject
            // is active in the hierarchy.
            OwnedUI.Add(popup,
                isAlive: () => popup != null && popup.gameObject.activeInHierarchy,
                dismiss: _ => popup.Hide(),
                OwnedUIRules.CloseOnHide);
        }

        private void OnAllowExplodeChanged(bool value)
        {
            if (_initialising) return;

            JigSingleton<DataManager>.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode = value;
            // Allowing explode switches Movo off, and the optimisation warning is shown whenever
            // explode is allowed.
            if (value)
            {
                JigSingleton<DataManager>.Instance.JigPerformance.DisableMovo();
            }
            SetDisplayed(_optimizeWarning, value);
        }

        private void OnHideActionEffectsChanged(bool value)
        {
            if (_initialising) return;
            // Stored inverted, then action effects are refreshed so the change shows at once.
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.ActionEffectEnabled = !value;
            JigSingleton<AppActionManager>.Instance.RefreshActionEffects();
        }

        private void OnAllowCopyChanged(bool value)
        {
            if (_initialising) return;

            SetDisplayed(_copyPermissionRow, value);
            if (value)
            {
                // Turning copying on picks option 0, the most permissive given the reversed
                // ordering, and stores it immediately. Turning it off stores owner_user.
                _copyPermissionDropdown.SelectOption(0);
                DataManager.JigMetaData.CopyableByPermission = _copyPermissionOptions[0];
            }
            else
            {
                DataManager.JigMetaData.CopyableByPermission = JigMetaData.CopyPermissions.owner_user;
            }
        }

        private void OnCopyPermissionChanged(int index)
        {
            // Rejects indexes outside the options list, such as -1 for no selection.
            if (_initialising || index < 0 || index >= _copyPermissionOptions.Count) return;
            DataManager.JigMetaData.CopyableByPermission = _copyPermissionOptions[index];
        }

        private void OnPullApartChanged(bool value)
        {
            if (_initialising) return;

            // The value is stored and logged first. If the tenant's subscription gates the avp
            // feature, the unlock popup is then shown, but the setting stays on.
            DataManager.JigMetaData.Features.PullApart = value;
            JigAnalytics.LogPullApartSet(value);

            if (value && JigSingleton<AccountManager>.Instance.CurrentTenant != null &&
                JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.SubscriptionFeatures.avp.IsFeatureGated)
            {
                JigSingleton<UI.UIController>.Instance.MainCanvasController.UnlockAVPPopupController.Show();
            }
        }

        private void OnSaveCopyClicked()
        {
            // Both the success and the failure callback clear the flag, so another request is
            // accepted only after SaveCopyOfJig reports back.
            if (_openingCopyPopup) return;
            _openingCopyPopup = true;

            JigSingleton<GameManager>.Instance.SaveCopyOfJig(
                DataManager.JigMetaData,
                ANALYTICS_ORIGIN,
                true,
                (_, _) => _openingCopyPopup = false,
                () => _openingCopyPopup = false,
                false);
        }

        private void OnShareClicked()
        {
            // Opening sharing dismisses the share hint and marks it as seen.
            HideHint("shareJig", markAsSeen: true);
            var sharingPanel = JigSingleton<UI.UIController>.Instance.MainCanvasController.SharingPanelController;
            sharingPanel.Show(DataManager.JigMetaData, SharingPanelController.PanelType.Share);
            // Covers this panel while its GameObject is active in the hierarchy; no dismiss
            // callback is given.
            OwnedUI.Add(sharingPanel,
                isAlive: () => sharingPanel != null && sharingPanel.gameObject.activeInHierarchy,
                null,
                OwnedUIRules.CoverOwner);

            JigAnalytics.LogShareButtonClicked(DataManager.JigMetaData.Id, DataManager.JigMetaData.ProjectVisibility,
                ANALYTICS_ORIGIN, false, true);
        }

        #endregion

        #region Event Handlers

        private void OnJigLoaded(object target, object data)
        {
            // Ignored while logged out; otherwise the controls are refilled and then the thumbnail
            // is reloaded.
            if (!Security.IsLoggedIn()) return;
            Init();
            LoadThumbnail();
        }

        /// <summary>
        /// A metadata update refills the controls but does not reload the thumbnail.
        /// </summary>
        private void OnJigMetaDataUpdated(object target, object data) => Init();

        private void OnJigSaved(object target, object data)
        {
            // The event data is taken as the saved jig's name; null or empty data leaves the field
            // unchanged.
            var jigName = data?.ToString();
            if (!string.IsNullOrEmpty(jigName))
            {
                _nameField.Value = jigName;
            }
        }

        private void OnThumbnailTaken(object senderJigId, object texture)
        {
            // The sender is cast to a string jig id, and events for other jigs are ignored.
            if (!JigSingleton<DataManager>.Instance.JigIdMatches((string)senderJigId)) return;

            // Held until its upload finishes; the spinner shows meanwhile.
            _pendingThumbnail = (Texture2D)texture;
            _thumbnailSpinner.Start();
        }

        private void OnThumbnailUploaded(object senderJigId, object status)
        {
            if (!JigSingleton<DataManager>.Instance.JigIdMatches((string)senderJigId)) return;

            // The spinner stops whatever the outcome. The thumbnail is swapped only on success,
            // and after a failure the pending texture stays until the next capture or
            // LoadThumbnail.
            _thumbnailSpinner.Stop(true);
            if (_pendingThumbnail != null && (bool)status)
            {
                SetThumbnail(_pendingThumbnail);
                _pendingThumbnail = null;
            }
        }

        private void OnExitingWorkspace(object target, object data)
        {
            // Leaving the workspace stops the spinner, requests the usual close, then hides with
            // no transition.
            _thumbnailSpinner.Stop(true);
            RequestClose();
            HideWithoutTransition();
        }

        private void RequestClose()
        {
            // Closing goes through the navigation bar's HideJigSettingsPanel.
            JigSingleton<UI.UIController>.Instance.MainCanvasController.NavigationBar.HideJigSettingsPanel();
        }

        public void SetFreePlanTagVisible(bool visible)
        {
            if (!_controlsReady) return;
            // Does nothing while the controls are missing.
            _freePlanTag.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void ResetScroll()
        {
            // The body is checked for null itself, so this works even when _controlsReady is
            // false.
            if (_body != null)
            {
                _body.scrollOffset = Vector2.zero;
            }
        }

        #endregion

        #region Visibility

        public void Hide(bool immediate = false)
        {
            if (!_controlsReady) return;
            // Not-shown panels return early, except for an immediate hide of one still displayed.
            // For example, a panel mid slide-out has IsShown false but is still displayed, so
            // Hide(true) still cuts the slide short.
            if (!IsShown && (!immediate || style.display == DisplayStyle.None)) return;

            CancelSlide();
            base.Hide(immediate);
        }

        public void Toggle()
        {
            // Hiding from here animates; showing runs the full Show path, including Init.
            if (IsShown)
            {
                Hide(false);
                return;
            }
            Show();
        }

        /// <summary>
        /// Public alias of the base class's IsShown.
        /// </summary>
        public bool IsVisible => IsShown;

        /// <summary>
        /// Snaps the drawer shut with no transition.
        /// </summary>
        public void HideWithoutTransition()
        {
            Hide(true);
        }

        // The drawer slides in from the left while the scrim fades in with it.
        protected override void AnimateIn()
        {
            // A delayed retry that arrives after the panel was hidden does nothing.
            if (!IsShown) return;
            CancelSlide();
            StartSlide(slideIn: true);
        }

        // progress 0..1 runs the drawer through its whole travel: offscreen at
        // progress 0, its resting gutter position at progress 1.
        private void ApplySlideProgress(VisualElement drawer, float progress, float offscreen)
        {
            // Example: with offscreen -360 and progress 0.5, x is -180, halfway out.
            var x = Mathf.Lerp(offscreen, 0f, progress);
            // Moved with translate, so the layout position set by ApplyGutter is left untouched.
            drawer.style.translate = new Translate(x, 0);
            // The scrim fades together with the slide: transparent when the drawer is offscreen,
            // opaque at rest.
            _scrim.style.opacity = progress;

            // The scrim's left edge follows the drawer's right edge.
            var drawerWidth = drawer.resolvedStyle.width;
            if (!float.IsNaN(drawerWidth) && drawerWidth > 0f)
            {
                // Example: LeftOffset 80, width 360 and x -180 give a scrim left of 260, right at
                // the moving drawer's edge.
                _scrim.style.left = LeftOffset + drawerWidth + x;
            }
        }

        protected override void AnimateOut(System.Action onComplete)
        {
            // Any slide in progress is stopped before the slide-out starts.
            CancelSlide();
            StartSlide(slideIn: false, onComplete);
        }

        private void StartSlide(bool slideIn, System.Action onComplete = null)
        {
            // Needs the drawer's laid-out width to know how far to travel.
            var drawerWidth = _drawer.resolvedStyle.width;
            if (float.IsNaN(drawerWidth) || drawerWidth <= 0f)
            {
                // A slide-out with no width completes at once, so the caller's hide continues; a
                // slide-in retries on a later frame through AnimateIn.
                if (!slideIn)
                {
                    onComplete?.Invoke();
                    return;
                }

                // Not laid out yet - wait a frame, by which point it might be.
                _pendingSlide = schedule.Execute(AnimateIn);
                return;
            }

            // After SlideOutToScreenEdge the drawer also has to travel past the gutter.
            var offscreen = -(drawerWidth + _slideOutOvershoot);
            // Slide-in runs progress 0 to 1 and slide-out 1 to 0. The offscreen distance is fixed
            // when the slide starts. Example: width 360 and overshoot 80 give -440.
            _slideAnimation = _drawer.experimental.animation.Start(
                slideIn ? 0f : 1f,
                slideIn ? 1f : 0f,
                SLIDE_DURATION_MS,
                (element, progress) => ApplySlideProgress(element, progress, offscreen));
            _slideAnimation.Ease(Easing.OutQuad);
            // The animation reference is cleared before the caller's callback runs.
            _slideAnimation.OnCompleted(() =>
            {
                _slideAnimation = null;
                onComplete?.Invoke();
            });
        }

        protected override void OnShow()
        {
            // Open at the top rather than at the previous scroll position.
            ResetScroll();

            // Listeners hear of the opening through EventManager as well as analytics.
            EventManager.TriggerEvent(Events.JigSettingsPanelOpened, null, null);
            JigAnalytics.LogJigSettingsPanelOpened();
        }

        protected override void OnHide()
        {
            // Hides the clip and scrim that Show had set to Flex; Show turns them back on.
            _drawerClip.style.display = DisplayStyle.None;
            _scrim.style.display = DisplayStyle.None;

            EventManager.TriggerEvent(Events.JigSettingsPanelClosed, null, null);
        }

        // Covered by a modal or popup: stop the slide so the panel doesn't animate
        // behind it, then snap it to hidden.
        protected override void OnCoveredChanged(bool covered)
        {
            // Parks the drawer at progress 0, offscreen with a transparent scrim, and then removes
            // it from display. The plain width is used here, so any overshoot is ignored.
            if (covered)
            {
                OwnedUI.ContentMoved();
                CancelSlide();
                var drawerWidth = _drawer.resolvedStyle.width;
                if (!float.IsNaN(drawerWidth) && drawerWidth > 0f)
                {
                    ApplySlideProgress(_drawer, 0, -drawerWidth);
                }
                _drawerClip.style.display = DisplayStyle.None;
                _scrim.style.display = DisplayStyle.None;
            }
            else
            {
                // On being uncovered, the clip and scrim return and the slide-in runs again;
                // AnimateIn does nothing if the panel has since been hidden.
                _drawerClip.style.display = DisplayStyle.Flex;
                _scrim.style.display = DisplayStyle.Flex;
                AnimateIn();
            }
        }

        private void CancelSlide()
        {
            // Pausing the scheduled retry stops a delayed AnimateIn from restarting a slide.
            _pendingSlide?.Pause();
            _pendingSlide = null;
            if (_slideAnimation == null) return;

            // Clear the completion handler so stopping doesn't run the caller's callback.
            _slideAnimation.OnCompleted(null);
            // Stopping leaves the drawer wherever the animation last put it.
            _slideAnimation.Stop();
            _slideAnimation = null;
        }

        /// <summary>
        /// Widens the drawer's clip out to the screen's left edge, so the next
        /// slide-out carries the drawer past the navigation bar too.
        /// </summary>
        public void SlideOutToScreenEdge()
        {
            // Does nothing unless the drawer is shown and has a width. Example: LeftOffset 80 and
            // width 360 give a clip from 0 to 440 with the drawer at 80 inside it, so it stays
            // where it was. The 80 overshoot then makes the next slide end at -440, fully off the
            // screen. ApplyGutter undoes all of this.
            var drawerWidth = _drawer != null ? _drawer.resolvedStyle.width : float.NaN;
            if (!_controlsReady || !IsShown || float.IsNaN(drawerWidth) || drawerWidth <= 0f) return;

            _drawerClip.style.left = 0;
            _drawerClip.style.width = LeftOffset + drawerWidth;
            _drawer.style.left = LeftOffset;

            // The next slide travels this much further.
            _slideOutOvershoot = LeftOffset;
        }

        #endregion

        /// <summary>
        /// Checked when each info button is registered, so hints that appear later do not bring
        /// hidden buttons back.
        /// </summary>
        private bool HintsAvailable => _hintUXML != null && JigSingleton<HintManager>.Instance != null;

        private void RegisterInfoButtons()
        {
            // Each info button name is paired with the HintManager tag whose hint it opens.
            RegisterInfoButton("TagsInfo", "tagsInputfield");
            RegisterInfoButton("CategoryInfo", "categoryInputfield");
            RegisterInfoButton("BackgroundColourInfo", "backgroundColorHelp");
            RegisterInfoButton("OptimizeInfo", "optimization");
            RegisterInfoButton("HideStepControlsInfo", "hideStepControlsHelp");
            RegisterInfoButton("AutoplayInfo", "autoplayHelp");
            RegisterInfoButton("AllowExplodeInfo", "allowJigViewExplode");
            RegisterInfoButton("HideActionEffectsInfo", "hideActionEffectHelp");
            RegisterInfoButton("AllowCopyInfo", "allowCopyPermission");
            RegisterInfoButton("PullApartInfo", "pullApartHelp");
        }

        private void RegisterInfoButton(string buttonName, string hintTag)
        {
            // A missing button only logs a warning; the other buttons still register.
            var button = this.Q<JigIconButton>(buttonName);
            if (button == null)
            {
                Debug.LogWarning($"{nameof(JigSettingsPanel)}: info button '{buttonName}' not found in UXML.");
                return;
            }

            // No hints to show: hide the button so it isn't a dead control.
            if (!HintsAvailable)
            {
                SetDisplayed(button, false);
                return;
            }

            button.clicked += () => ToggleHint(hintTag, button);
        }

        private void ToggleHint(string hintTag, VisualElement anchor)
        {
            // A tag with no registered hint gives null and the click does nothing; opening one
            // hint dismisses its siblings.
            var hint = GetOrCreateHint(hintTag, anchor);
            hint?.ShowOnClicked(onComplete: null, dismissSiblings: true);
        }

        /// <summary>
        /// Shows the hint pointing at the Share button, unless the button is hidden.
        /// </summary>
        public void ShowShareHint()
        {
            // Nothing is shown when the controls are missing, hints are unavailable or the Share
            // button is hidden.
            if (!_controlsReady || !HintsAvailable || _shareButton.resolvedStyle.display == DisplayStyle.None) return;
            GetOrCreateHint("shareJig", _shareButton)?.Show();
        }

        private void HideHint(string hintTag, bool markAsSeen)
        {
            // Only hints already created can be hidden; an unseen tag is a no-op.
            if (_hints.TryGetValue(hintTag, out var hint))
            {
                hint?.Hide(false, markAsSeen);
            }
        }

        private HintPanel GetOrCreateHint(string hintTag, VisualElement anchor)
        {
            // Failures are cached too. A tag with no registered hint stores null, so its warning
            // logs once and creation is never retried. The anchor is used only when the hint is
            // first created.
            if (!_hints.TryGetValue(hintTag, out var hint))
            {
                hint = CreateHint(hintTag, anchor);
                _hints[hintTag] = hint;
            }
            return hint;
        }

        private HintPanel CreateHint(string hintTag, VisualElement anchor)
        {
            // The registered hint is found by tag through HintManager's controller for it.
            var source = JigSingleton<HintManager>.Instance.GetHintController(hintTag)?.Hint;
            if (source == null)
            {
                Debug.LogWarning($"{nameof(JigSettingsPanel)}: no hint registered for '{hintTag}'.");
                return null;
            }

            // Set up a copy so the registered hint itself is left unchanged.
            var hint = new Hint
            {
                Name = source.Name,
                Title = source.Title,
                Text = source.Text,
                MediaImage = source.MediaImage,
                MediaVideo = source.MediaVideo,
                LearnMoreUrl = source.LearnMoreUrl,
                OffsetX = source.OffsetX,
                OffsetY = source.OffsetY,
                Orientation = source.Orientation
            };

            // Each tag gets its own panel, built from the shared hint UXML and anchored to the
            // button inside the hint host.
            var panel = new HintPanel(_hintUXML);
            panel.SetupPanel(hint);
            panel.AnchorTo(anchor, _hintHost);
            return panel;
        }
    }
}
