/*
 * Drives the side settings panel for the loaded jig. It copies the shared DataManager jig data
 * into its fields, switches and copy-permission dropdown whenever it is shown, a jig loads or the
 * metadata changes. Its UI callbacks write edits straight back into that same data. Show and Hide
 * slide the panel horizontally with DOTween, and several close paths only turn off the navigation
 * bar's settings toggle rather than calling Hide directly. Subscriptions made in OnEnable and
 * removed in OnDisable route jig loads, saves and thumbnail capture and upload into the panel, and
 * _tmpThumbnail holds a captured image until its upload reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.Authorization;
using QuanoRen.Core.Authorization.Tenant;
using QuanoRen.Core.ServerResponse;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using Sentry;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace QuanoRen.UI
{
    public class JigSettingsPanelController : UIPanel
    {
        private enum LinkState
        {
            Normal,
            Placeholder,
            Generating,
            Copied
        }

        /// <summary>
        /// Panel body that slides along X. It rests at the navigation bar's WidthWithOffset when
        /// shown and at minus its own width when hidden, which puts it fully off the left edge.
        /// </summary>
        [SerializeField] private RectTransform _targetRect;
        [SerializeField] private ScrollRect _scrollRect;
        /// <summary>
        /// Enabled while the copy-permission dropdown is open and disabled again once an option is
        /// selected.
        /// </summary>
        [SerializeField] private SVGImage _settingsOverlay;

        [Header("Jig Information Settings")]
        public RawImage Thumbnail;
        /// <summary>
        /// Captured thumbnail waiting for its upload result. OnThumbnailTaken sets it, a successful
        /// upload moves it into Thumbnail, and OnJigLoaded drops it.
        /// </summary>
        private Texture2D _tmpThumbnail = null;
        public Texture2D TmpThumbnail => _tmpThumbnail;
        public Button TakeThumbnailButton;
        [SerializeField] private TMP_InputField _nameInputField;
        [SerializeField] private TMP_InputField _descriptionInputField;
        [SerializeField] private TMP_InputField _tagsInputField;
        [SerializeField] private RectTransform _tagsHelpButtonRect;
        [SerializeField] private TMP_InputField _categoryInputfield;
        [SerializeField] private RectTransform _categoryHelpButtonRect;
        public Button SaveAsButton;
        public Button ShareButton;

        /// <summary>
        /// Default thumbnail. OnHidden and OnJigSaved compare Thumbnail.texture against it to tell
        /// whether a real image is shown.
        /// </summary>
        [SerializeField] private Texture2D _placeHolder;
        [SerializeField] private TMP_Text _thumbnailPreviewName;
        /// <summary>
        /// Spinner shown between a thumbnail capture and its upload result; every stop path also
        /// resets its rotation to zero.
        /// </summary>
        [SerializeField] private Image _loadingIcon;

        [Header("Presentation Settings")]
        [SerializeField] private SimpleButton _autoplayButton;
        [SerializeField] private GameObject _autoplayGroup;

        [Space]
        [SerializeField] private Graphic _backgroundColorPreviewGraphic;

        [Space]
        [SerializeField] private Switch _allowExplodeSettingSwitch;
        public Switch AllowExplodeSwitch => _allowExplodeSettingSwitch;

        [Space]
        [SerializeField] private Switch _optimize3DModelSwitch;
        /// <summary>
        /// Shown whenever allow-explode is on, and hidden when optimization switches explode off.
        /// </summary>
        [SerializeField] private GameObject _optimizeExplodeWarningNotification;

        public Switch OptimizeModelSwitch => _optimize3DModelSwitch;
        public GameObject ExplodeWarningNotification => _optimizeExplodeWarningNotification;

        /// <summary>
        /// Optional; Show and Hide check it before use, so the panel works without it.
        /// </summary>
        [SerializeField] private GameObject _freePlanTag;

        public string NameText
        {
            get => _nameInputField.text;
            set => _nameInputField.text = value;
        }

        [Header("Allow Copy Setup")]
        [SerializeField] private Switch _allowCopySettingSwitch;
        [SerializeField] private SimpleDropdown _allowCopyPermissionDropdown;

        [Header("Show Step Controls")]
        [SerializeField] private Switch _hideStepControlsSwitch;

        [Header("Hide Action Effects")]
        [SerializeField] private Switch _hideActionEffectSwitch;

        [SerializeField] private Switch _pullApartSwitch;

        /// <summary>
        /// Hint panels looked up by key in Start. A lookup may give null, so most uses go through
        /// the null-conditional operator.
        /// </summary>
        private HintPanel _autoplayHelpHint;
        private HintPanel _backgroundColorHelpHint;
        private HintPanel _allowExplodeSettingHintController;
        private HintPanel _optimizationHintController;
        private HintPanel _tagsHintController;
        private HintPanel _categoryHintController;
        private HintPanel _allowCopySettingHintController;
        private HintPanel _hideStepControlsHintController;
        private HintPanel _pullApartHintController;
        private HintPanel _hideActionEffectHintController;

        /// <summary>
        /// Guards Save As against repeated clicks while a copy request is pending. Either
        /// SaveCopyOfJig callback clears it, and so does Show.
        /// </summary>
        private bool _openingCopyPopup = false;

        public override void Awake()
        {
            base.Awake();

            // Clears any listeners already on the backdrop button, so a backdrop click only turns
            // off the navigation bar's settings toggle.
            _backgroundButton.onClick.RemoveAllListeners();
            _backgroundButton.onClick.AddListener(() =>
            {
                JigSingleton<UIController>.Instance.MainCanvasController.NavigationBarController.SettingsButton.isOn = false;
            });
        }

        protected override void Start()
        {
            base.Start();

            // The offline demo cannot save copies or share, so both buttons are hidden for the
            // whole session.
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                SaveAsButton.gameObject.SetActive(false);
                ShareButton.gameObject.SetActive(false);
            }

            _autoplayHelpHint = JigSingleton<HintManager>.Instance.GetHintController("autoplayHelp");
            _backgroundColorHelpHint = JigSingleton<HintManager>.Instance.GetHintController("backgroundColorHelp");
            _allowExplodeSettingHintController = JigSingleton<HintManager>.Instance.GetHintController("allowJigViewExplode");
            _optimizationHintController = JigSingleton<HintManager>.Instance.GetHintController("optimization");
            _tagsHintController = JigSingleton<HintManager>.Instance.GetHintController("tagsInputfield");
            _categoryHintController = JigSingleton<HintManager>.Instance.GetHintController("categoryInputfield");
            _allowCopySettingHintController = JigSingleton<HintManager>.Instance.GetHintController("allowCopyPermission");
            _hideStepControlsHintController = JigSingleton<HintManager>.Instance.GetHintController("hideStepControlsHelp");
            _hideActionEffectHintController = JigSingleton<HintManager>.Instance.GetHintController("hideActionEffectHelp");
            _pullApartHintController = JigSingleton<HintManager>.Instance.GetHintController("pullApartHelp");

            var copyPermissionOptions = new SimpleDropdownOptionList();
            // Options are built in reverse declaration order with undefined skipped. Values
            // declared A, B, C give the options C, B, A, so index 0 is the last declared value,
            // which OnAllowCopySwitchValueChanged uses as the default.
            var enumValues = Enum.GetValues(typeof(JigMetaData.CopyPermissions)).Cast<JigMetaData.CopyPermissions>().ToList();
            enumValues.Reverse();
            foreach (var permissionEnum in enumValues) {
                if (permissionEnum == JigMetaData.CopyPermissions.undefined) continue;
                // The display string is later turned back into the enum with ToCopyPermission, so
                // the two conversions must round-trip for every listed value.
                var dropdownOptionName = permissionEnum.ToDisplayString();
                copyPermissionOptions.Add(new SimpleDropDownOption(dropdownOptionName));
            }

            // The options list must be assigned before the refresh so the dropdown rebuilds from
            // it.
            _allowCopyPermissionDropdown.JigOptions = copyPermissionOptions;
            _allowCopyPermissionDropdown.RefreshOptionsFromJigOptions();
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);
            // Only IphoneX devices set the inherited _respondToOrientation flag.
            _respondToOrientation = (deviceCategory == DeviceCategory.IphoneX);
        }

        /// <summary>
        /// Copies the current jig's state into the controls and never reads the controls back. It
        /// runs on Show, on jig load and on metadata updates, so every control reflects the data
        /// after any of these.
        /// </summary>
        private void Init()
        {
            _nameInputField.text = DataManager.JigMetaData.ProjectName;
            _descriptionInputField.text = DataManager.JigMetaData.ProjectDescription;
            // Tags are shown comma-joined to match the split in OnTagInputFieldEndEdit; the list
            // ["a","b"] becomes "a,b".
            _tagsInputField.text = string.Join(",", DataManager.JigMetaData.Tags.ToArray());
            // Only the first category is shown. A null Categories list gives null text, which
            // leaves the field empty.
            _categoryInputfield.text = DataManager.JigMetaData.Categories?.FirstOrDefault();
            // All four fields share the same per-character validator, assigned here on each Init.
            _nameInputField.onValidateInput = StringExtensions.ValidateTextWithoutBackslashes;
            _descriptionInputField.onValidateInput = StringExtensions.ValidateTextWithoutBackslashes;
            _tagsInputField.onValidateInput = StringExtensions.ValidateTextWithoutBackslashes;
            _categoryInputfield.onValidateInput = StringExtensions.ValidateTextWithoutBackslashes;
            // Covers every TMP_InputField under the panel, not only the four above.
            foreach (var inputField in GetComponentsInChildren<TMP_InputField>()) {
                inputField.ResetCaret();
            }

            _backgroundColorPreviewGraphic.color = JigSingleton<DataManager>.Instance.JigData.JigSceneData.BackgroundColor;

            _allowExplodeSettingSwitch.SetIsOn(JigSingleton<DataManager>.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode, false, false);
            _optimizeExplodeWarningNotification.SetActive(JigSingleton<DataManager>.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode);

            _hideStepControlsSwitch.SetIsOn(JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.StepControlsHidden, false, false);

            // The switch means "hide", while the data stores "enabled", so the value is negated
            // here and again in OnHideActionEffectSwitchValueChanged.
            _hideActionEffectSwitch.SetIsOn(!JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.ActionEffectEnabled, false, false);

            _pullApartSwitch.SetIsOn(JigSingleton<DataManager>.Instance.JigData.JigMetaData.Features.PullApart, false, false);
            // Shows the stored pull-apart value even when the jig does not support it, but the
            // switch can only be changed when support is reported.
            _pullApartSwitch.Interactable = JigSingleton<DataManager>.Instance.JigData.JigMetaData.PullApartSupported;

            // A missing tenant counts as not allowed, so the optimization switch is hidden.
            if (JigSingleton<AccountManager>.Instance.CurrentTenant?.Subscription.AllowMovoJigs ?? false) {
                _optimize3DModelSwitch.gameObject.SetActive(true);
                _optimize3DModelSwitch.Interactable = JigSingleton<DataManager>.Instance.JigData.JigMetaData.MovoSupported;
                // Shows the stored Movo state even when the switch is not interactable because the
                // jig lacks support.
                _optimize3DModelSwitch.SetIsOn(DataManager.JigMetaData.MovoEnabled, false, false);
            }
            else {
                _optimize3DModelSwitch.gameObject.SetActive(false);
            }
            // Share is enabled only when a tenant exists and is not over its jig limit. A null
            // tenant falls to "?? true", so the button is disabled.
            ShareButton.interactable = !(JigSingleton<AccountManager>.Instance.CurrentTenant?.OverLimitWarning.IsOverJigLimit ?? true);

            // undefined, owner_user and public_view all display as copying turned off. Any other
            // permission turns the switch on and selects the matching dropdown entry.
            switch (JigSingleton<DataManager>.Instance.JigData.JigMetaData.CopyableByPermission)
            {
                case JigMetaData.CopyPermissions.undefined:
                case JigMetaData.CopyPermissions.owner_user:
                case JigMetaData.CopyPermissions.public_view:
                    _allowCopySettingSwitch.SetIsOn(false, false, false);
                    break;
                default:
                    _allowCopySettingSwitch.SetIsOn(true, false, false);
                    var options = _allowCopyPermissionDropdown.JigOptions.Options;
                    // The loop does not stop at a match, so if two options map to the same
                    // permission the later index ends up selected. If none matches, the dropdown
                    // keeps its previous value.
                    for (var i = 0; i < options.Count; ++i) {
                        if (options[i].Text.ToCopyPermission() != JigSingleton<DataManager>.Instance.JigData.JigMetaData.CopyableByPermission) continue;
                        _allowCopyPermissionDropdown.SetValueWithoutNotify(i);
                    }
                    break;
            }

            // The dropdown is visible only while the allow-copy switch is on, mirroring
            // OnAllowCopySwitchValueChanged.
            _allowCopyPermissionDropdown.gameObject.SetActive(_allowCopySettingSwitch.IsOn);
            if (_allowCopyPermissionDropdown.JigOptions.Options.Count > 0)
            {
                // Marks each permission the tenant restricts as disabled and pro-only on its
                // option. A null tenant or list restricts nothing, and each value touches at most
                // one option because of the break.
                var enumValuesPermission = Enum.GetValues(typeof(JigMetaData.CopyPermissions)).Cast<JigMetaData.CopyPermissions>();
                var restrictedCopyTypes = JigSingleton<AccountManager>.Instance.CurrentTenant?.RestrictedJigCopyableByTypes;
                foreach (var permissionEnum in enumValuesPermission)
                {
                    var restricted = restrictedCopyTypes?.Contains(permissionEnum) ?? false;
                    foreach (var dropdownOption in _allowCopyPermissionDropdown.JigOptions.Options) {
                        if (dropdownOption.Text.ToCopyPermission() != permissionEnum) continue;
                        dropdownOption.Disabled = restricted;
                        dropdownOption.ProOnly = restricted;
                        break;
                    }
                }
            }

            // Autoplay settings are hidden on both iPhone device categories.
            _autoplayGroup.SetActive(JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Iphone &&
                                     JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.IphoneX);
        }

        /// <summary>
        /// Save As is visible only when the account allows copying jigs.
        /// </summary>
        public void SetUIForTenant()
        {
            SaveAsButton.gameObject.SetActive(JigSingleton<AccountManager>.Instance.CopyJigsAllowed);
        }

        /// <summary>
        /// Init runs before the slide starts, so the panel animates in already showing current
        /// data.
        /// </summary>
        public override void Show()
        {
            base.Show();
            Init();
            // Kills any running slide first, so a half-finished hide tween does not compete with
            // this one.
            _targetRect.DOKill();
            _targetRect.DOAnchorPosX(JigSingleton<UIController>.Instance.MainCanvasController.NavigationBarController.WidthWithOffset, 0.3f);
            EventManager.TriggerEvent(Events.JigSettingsPanelOpened);
            JigAnalytics.LogJigSettingsPanelOpened();

            if (_freePlanTag) {
                // The free-plan tag appears only for free-tier accounts on devices that are not
                // iPhones.
                _freePlanTag.SetActive(JigSingleton<AccountManager>.Instance.IsFreeTier && !JigSingleton<GameManager>.Instance.AnyIPhone());
            }

            // Resets the scroll view to normalized value 1, which is the top for a Unity vertical
            // ScrollRect.
            JigUtilities.ScrollToNormalizedValue(_scrollRect, 1f);
            _openingCopyPopup = false;
        }

        /// <summary>
        /// Overrides the base hide with a 0.3 second slide-out. base.Hide runs only when the slide
        /// completes and the panel has not been shown again in the meantime.
        /// </summary>
        public override void Hide()
        {
            _isVisible = false;
            OnStartHiding();
            EventManager.TriggerEvent(Events.JigSettingsPanelClosed);
            _targetRect.DOKill();
            _targetRect.DOAnchorPosX(-_targetRect.rect.width, 0.3f).OnComplete(() =>
            {
                // Show may have run during the 0.3 second slide and set _isVisible again;
                // finishing the hide then would close a panel that should stay open.
                if (_isVisible) return;
                base.Hide();
            });
            // The backdrop fades to transparent over the same 0.3 seconds and is deactivated at
            // the end.
            if (_backgroundButton != null) {
                _backgroundButton.image.DOFade(0, 0.3f).OnComplete(() =>
                {
                    _backgroundButton.gameObject.SetActive(false);
                });
            }
            if (_freePlanTag) _freePlanTag.SetActive(false);
        }

        /// <summary>
        /// Reaches the same end state as Hide at once: off-screen position, transparent and
        /// inactive backdrop, and base.Hide. It does not fire the closed event.
        /// </summary>
        public void HideWithoutTransition()
        {
            _isVisible = false;
            OnStartHiding();
            _targetRect.DOKill();
            _targetRect.anchoredPosition = new Vector2(-_targetRect.rect.width, _targetRect.anchoredPosition.y);
            if (_backgroundButton != null) {
                _backgroundButton.image.color = _backgroundButton.image.color.DuplicateWithAlpha(0f);
                _backgroundButton.gameObject.SetActive(false);
            }
            base.Hide();
        }

        /// <summary>
        /// Closes every help hint that may be open next to the panel before it leaves.
        /// </summary>
        private void OnStartHiding()
        {
            _autoplayHelpHint?.Hide(false, false);
            _backgroundColorHelpHint?.Hide(false, false);
            _allowExplodeSettingHintController?.Hide(false, false);
            _optimizationHintController?.Hide(false, false);
            _tagsHintController?.Hide(false, false);
            _categoryHintController?.Hide(false, false);
            _allowCopySettingHintController?.Hide(false, false);
            _hideStepControlsHintController?.Hide(false, false);
            _hideActionEffectHintController?.Hide(false, false);
            _pullApartHintController?.Hide(false, false);
        }

        public void SetThumbnail(Texture2D thumbnail) => Thumbnail.texture = thumbnail;

        /// <summary>
        /// Opens the thumbnail overlay. When the overlay hides, the callback reselects the settings
        /// button and clears OnHideAction, so it runs only once.
        /// </summary>
        public void OnTakeThumbnailButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.ThumbnailOverlayController.Show(_ =>
            {
                JigSingleton<UIController>.Instance.MainCanvasController.NavigationBarController.SettingsButton.Select();
                JigSingleton<UIController>.Instance.MainCanvasController.ThumbnailOverlayController.OnHideAction = null;
            });
        }

        public void OnShareButtonClicked()
        {
            // Dismisses the share hint for good before opening the sharing panel in share mode.
            JigSingleton<HintManager>.Instance.Hide("shareJig", true);
            JigSingleton<UIController>.Instance.MainCanvasController.SharingPanelController.Show(DataManager.JigMetaData, SharingPanelController.PanelType.Share);
            JigAnalytics.LogShareButtonClicked(DataManager.JigMetaData.Id, DataManager.JigMetaData.ProjectVisibility, "JigSettingsPanel");
        }

        /// <summary>
        /// Sanitizes and trims the new name. Analytics counts the edit as "added" when the old name
        /// is exactly "Untitled" and as "changed" otherwise.
        /// </summary>
        public void OnNameInputFieldEndEdit(string input)
        {
            input = StringExtensions.SanitizeForJson(input).Trim();
            if (DataManager.JigMetaData.ProjectName == "Untitled") {
                JigAnalytics.LogJigNameAdded(input);
            }
            else {
                JigAnalytics.LogJigNameChanged(input);
            }
            DataManager.JigMetaData.ProjectName = input;
        }

        public void OnNameInputFieldValueChanged(string input) => _thumbnailPreviewName.SetText(input);

        public void OnDescriptionInputFieldEndEdit(string input) {
            // Unlike the name, the description is sanitized but not trimmed. An empty previous
            // description logs the edit as added.
            input = StringExtensions.SanitizeForJson(input);
            if (string.IsNullOrEmpty(DataManager.JigMetaData.ProjectDescription)) {
                JigAnalytics.LogJigDescriptionAdded(input);
            }
            else {
                JigAnalytics.LogJigDescriptionChanged(input);
            }
            DataManager.JigMetaData.ProjectDescription = input;
        }

        public void OnTagInputFieldEndEdit(string input)
        {
            input = StringExtensions.SanitizeForJson(input);
            // Splitting keeps empty entries: "a, b ,," gives "a", " b ", "", "", which trims to
            // ["a","b","",""].
            var jigTags = input.Split(',');
            for (var i = 0; i < jigTags.Length; ++i)
                jigTags[i] = jigTags[i].Trim();
            var tagsList = jigTags.ToList();

            // A null or empty previous tag list logs the edit as added; anything else logs it as
            // changed.
            if (DataManager.JigMetaData.Tags.IsNullOrEmpty()) {
                JigAnalytics.LogJigTagsAdded(tagsList);
            }
            else {
                JigAnalytics.LogJigTagsChanged(tagsList);
            }

            DataManager.JigMetaData.Tags = tagsList;
        }

        public void OnTagsHelpButtonClicked()
        {
            _tagsHintController?.ShowOnClicked(_tagsHelpButtonRect.gameObject);
        }

        public void OnCategoryInputFieldEndEdit(string value)
        {
            value = StringExtensions.SanitizeForJson(value);
            // An empty value clears the existing list if there is one, leaving Categories null if
            // it was null. Whitespace-only text is not empty here, so "  " is stored as a single
            // empty string after Trim.
            if (string.IsNullOrEmpty(value)) {
                DataManager.JigMetaData.Categories?.Clear();
                return;
            }
            DataManager.JigMetaData.Categories = new List<string> {value.Trim()};
        }

        public void OnCategoryHelpButtonClicked()
        {
            _categoryHintController?.ShowOnClicked(_categoryHelpButtonRect.gameObject);
        }

        public void OnSaveAsButtonClicked()
        {
            if (_openingCopyPopup) return;
            _openingCopyPopup = true;
            // Both the success and the failure callback clear the guard, so another Save As
            // becomes possible after either outcome.
            JigSingleton<GameManager>.Instance.SaveCopyOfJig(DataManager.JigMetaData, "JigSettingsPanel", true,
                delegate { _openingCopyPopup = false; },
                delegate { _openingCopyPopup = false; });
        }

        /// <summary>
        /// Closes the panel by turning off the navigation bar's settings toggle instead of calling
        /// Hide.
        /// </summary>
        public void OnDismissButtonClicked() => JigSingleton<UIController>.Instance.MainCanvasController.NavigationBarController.SettingsButton.isOn = false;

        public void OnAutoplayButtonClicked() => JigSingleton<UIController>.Instance.MainCanvasController.AutoPlayPopupController.Show();

        public void OnAutoplayHelpButtonClicked()
        {
            _autoplayHelpHint?.ShowOnClicked(_autoplayButton.gameObject);
        }

        public void OnAllowExplodeHelpButtonClicked()
        {
            _allowExplodeSettingHintController?.ShowOnClicked(_allowExplodeSettingSwitch.gameObject);
        }

        /// <summary>
        /// Turning explode on also disables Movo optimization and shows the warning, mirroring
        /// ToggleMovoOptimization, which turns explode off when Movo is enabled.
        /// </summary>
        public void OnAllowExplodeSwitchValueChanged(bool value)
        {
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode = value;
            if (value) JigSingleton<DataManager>.Instance.JigPerformance.DisableMovo();
            _optimizeExplodeWarningNotification.SetActive(value);
        }

        public void OnOptimizeModelHelpButtonClicked()
        {
            _optimizationHintController?.ShowOnClicked(_optimize3DModelSwitch.gameObject);
        }

        /// <summary>
        /// Enabling optimization also opens the performance panel, saves the jig and closes this
        /// panel. Disabling only turns Movo off.
        /// </summary>
        public void OnOptimizeModelSwitchValueChanged(bool value)
        {
            if (value) {
                JigSingleton<DataManager>.Instance.JigPerformance.EnableMovo();
                JigSingleton<UIController>.Instance.MainCanvasController.PerformancePanelController.Show(false);
                JigSingleton<GameManager>.Instance.SaveJig();
                OnDismissButtonClicked();
            } else {
                JigSingleton<DataManager>.Instance.JigPerformance.DisableMovo();
            }
        }

        /// <summary>
        /// Handler for JigPerformance.ToggleMovoJigSettingsPanel. It passes true as the third
        /// SetIsOn argument, where Init passes false, and enabling also switches explode off and
        /// hides the warning.
        /// </summary>
        public void ToggleMovoOptimization(bool value)
        {
            _optimize3DModelSwitch.SetIsOn(value, false, true);
            if (value) {
                _optimizeExplodeWarningNotification.SetActive(false);
                _allowExplodeSettingSwitch.SetIsOn(false, false, false);
            }
        }

        public void OnHideStepControlsSwitchValueChanged(bool value)
        {
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.StepControlsHidden = value;
        }

        public void OnHideStepControlsHelpButtonClicked()
        {
            _hideStepControlsHintController.ShowOnClicked(_hideStepControlsSwitch.gameObject);
        }

        public void OnHideActionEffectSwitchValueChanged(bool value)
        {
            // Stored negated, because the switch means "hide"; the refresh applies the new setting
            // to action effects right away.
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.ActionEffectEnabled = !value;
            JigSingleton<AppActionManager>.Instance.RefreshActionEffects();
        }

        public void OnHideActionEffectHelpButtonClicked()
        {
            _hideActionEffectHintController?.ShowOnClicked(_hideActionEffectSwitch.gameObject);
        }

        public void OnPullApartSwitchValueChanged(bool value)
        {
            JigSingleton<DataManager>.Instance.JigData.JigMetaData.Features.PullApart = value;
            JigAnalytics.LogPullApartSet(value);
            // The value is stored either way. The unlock popup appears only when enabling
            // pull-apart for a tenant whose avp feature is gated.
            if (value && JigSingleton<AccountManager>.Instance.CurrentTenant != null && JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.SubscriptionFeatures.avp.IsFeatureGated)
                JigSingleton<UIController>.Instance.MainCanvasController.UnlockAVPPopupController.Show();
        }

        public void OnPullApartHelpButtonClicked()
        {
            _pullApartHintController.ShowOnClicked(_pullApartSwitch.gameObject);
        }

        /// <summary>
        /// Opens the external help article on model optimization through OpenUrlWrapper.
        /// </summary>
        public void OnExplodeWarningLearnMoreLinkClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.help.example/help-center/3d-model-optimization?utm_source=internal-app&utm_campaign=help&utm_medium=app&utm_content=Tooltips");
        }

        public void OnBackgroundColorButtonClicked()
        {
            // Places the color picker 110 canvas units to the right of the preview swatch, scaled
            // by the canvas scale factor into world space, at the swatch's y and z.
            var position = new Vector3(_backgroundColorPreviewGraphic.rectTransform.position.x + 110f * UIController.CanvasScaleFactor,
                _backgroundColorPreviewGraphic.rectTransform.position.y, _backgroundColorPreviewGraphic.rectTransform.position.z);
            // Each picked color updates the stored background color, the preview swatch and the
            // camera background together. The current stored color is the picker's start value.
            JigSingleton<UIController>.Instance.MainCanvasController.GenericColorPicker.Show(position, true, delegate(Color color) {
                JigSingleton<DataManager>.Instance.JigData.JigSceneData.BackgroundColor = color;
                _backgroundColorPreviewGraphic.color = color;
                JigSingleton<GameManager>.Instance.SetCameraBackgroundColor(color);
            }, JigSingleton<DataManager>.Instance.JigData.JigSceneData.BackgroundColor);
            JigAnalytics.LogBackgroundColorButtonClicked();
        }

        public void OnBackgroundColorHelpButtonClicked()
        {
            _backgroundColorHelpHint?.ShowOnClicked(_backgroundColorPreviewGraphic.gameObject);
        }

        public void OnAllowCopySwitchValueChanged(bool value)
        {
            // Turning copying on selects option 0 and stores its permission. Turning it off stores
            // owner_user, which Init reads back as the switch being off.
            _allowCopyPermissionDropdown.gameObject.SetActive(value);
            if (value)
            {
                _allowCopyPermissionDropdown.SetValueWithoutNotify(0);
                JigSingleton<DataManager>.Instance.JigData.JigMetaData.CopyableByPermission = _allowCopyPermissionDropdown.JigOptions.Options[0].Text.ToCopyPermission();
            }
            else
            {
                JigSingleton<DataManager>.Instance.JigData.JigMetaData.CopyableByPermission = JigMetaData.CopyPermissions.owner_user;
            }
        }

        public void OnAllowCopyHelpButtonClicked()
        {
            _allowCopySettingHintController?.ShowOnClicked(_allowCopySettingSwitch.gameObject);
        }

        public void OnCopyPermissionTypeDropdownValueChanged(int value)
        {
            // The dropdown index selects an option whose display text is turned back into the
            // permission enum.
            var optionName = _allowCopyPermissionDropdown.JigOptions.Options[value];
            JigSingleton<DataManager>.Instance.JigData.JigMetaData.CopyableByPermission = optionName.Text.ToCopyPermission();
        }

        public void OnCopyDropdownClicked(BaseEventData eventData)
        {
            _settingsOverlay.enabled = true;
        }

        public void OnCopyDropdownSelect(BaseEventData eventData)
        {
            _settingsOverlay.enabled = false;
        }

        /// <summary>
        /// Ignored when not logged in. Otherwise it resets the controls, shows the placeholder and
        /// drops any pending capture before loading the new jig's thumbnail.
        /// </summary>
        private void OnJigLoaded(object target, object data)
        {
            if (!Security.IsLoggedIn()) return;
            Init();
            Thumbnail.texture = _placeHolder;
            _tmpThumbnail = null;

            // The offline demo loads the icon from bundled resources and keeps the placeholder if
            // none is found. Online, a download starts only for a non-null URL that does not
            // contain "placeholder".
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo) {
                var icon = FileIOCore.LoadJigIconFromResource(DataManager.JigMetaData.Id);
                if (icon != null) Thumbnail.texture = icon;
            }
            else if (DataManager.JigMetaData.ThumbnailURL != null && !DataManager.JigMetaData.ThumbnailURL.Contains("placeholder")) {
                JigSingleton<ServerManager>.Instance.DownloadJigIcon(Thumbnail, DataManager.JigMetaData.Id, DataManager.JigMetaData.ThumbnailURL, true);
            }

            _thumbnailPreviewName.SetText(DataManager.JigMetaData.ProjectName);
        }

        /// <summary>
        /// Closes the panel through the settings toggle and stops the upload spinner, so no spinner
        /// stays visible after leaving the workspace.
        /// </summary>
        public void OnExitingWorkspace(object target, object data)
        {
            JigSingleton<UIController>.Instance.MainCanvasController.NavigationBarController.SettingsButton.isOn = false;
            _loadingIcon.rectTransform.DOKill();
            _loadingIcon.gameObject.SetActive(false);
            _loadingIcon.rectTransform.eulerAngles = Vector3.zero;
        }

        public void OnThumbnailUploaded(object senderJigId, object status)
        {
            // The sender is the jig id as a string; results for any other jig are ignored.
            var senderId = (string) senderJigId;
            if (!JigSingleton<DataManager>.Instance.JigIdMatches(senderId)) return;
            var success = (bool)status;

            _loadingIcon.rectTransform.DOKill();
            _loadingIcon.gameObject.SetActive(false);
            _loadingIcon.rectTransform.eulerAngles = Vector3.zero;

            // The captured image replaces the thumbnail only on success. After a failure it stays
            // pending in _tmpThumbnail.
            if (_tmpThumbnail != null & success) {
                Thumbnail.texture = _tmpThumbnail;
                _tmpThumbnail = null;
            }
        }

        /// <summary>
        /// Keeps the captured texture pending and starts the spinner; OnThumbnailUploaded later
        /// resolves both.
        /// </summary>
        public void OnThumbnailTaken(object senderJigId, object texture)
        {
            var senderId = (string) senderJigId;
            if (!JigSingleton<DataManager>.Instance.JigIdMatches(senderId)) return;
            var tempTexture = (Texture2D) texture;

            _tmpThumbnail = tempTexture;
            _loadingIcon.gameObject.SetActive(true);
            _loadingIcon.rectTransform.DoLoadingAnimation();
        }

        /// <summary>
        /// Acts only when this panel was hidden while showing a real thumbnail and neither a loaded
        /// jig nor the offline demo still needs it. It then destroys the texture to release it.
        /// </summary>
        public void OnHidden(object target, object data)
        {
            var panel = target as JigSettingsPanelController;
            if (panel == null || panel != this || Thumbnail.texture == _placeHolder) return;
            if (JigSingleton<GameManager>.Instance.IsJigLoaded ||
                JigSingleton<ServerManager>.Instance.IsOfflineDemo) return;
            Destroy(Thumbnail.texture);
        }

        /// <summary>
        /// The event data carries the save-as name, which replaces the name field when it is
        /// non-empty. A real thumbnail also clears ThumbnailURL.
        /// </summary>
        public void OnJigSaved(object target, object data)
        {
            if (data == null) return;
            var saveAsName = data.ToString();
            if (!string.IsNullOrEmpty(saveAsName)) {
                _nameInputField.text = saveAsName;
            }
            if (Thumbnail.texture != _placeHolder) {
                DataManager.JigMetaData.ThumbnailURL = string.Empty;
            }
        }

        /// <summary>
        /// New jigs and loaded jigs share the OnJigLoaded handler. Every subscription here has a
        /// matching removal in OnDisable.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.NewJigCreated, OnJigLoaded);
            EventManager.StartListening(Events.UploadThumbnailFinished, OnThumbnailUploaded);
            EventManager.StartListening(Events.ThumbnailTaken, OnThumbnailTaken);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            EventManager.StartListening(Events.WasHidden, OnHidden);
            EventManager.StartListening(Events.JigSaved, OnJigSaved);
            EventManager.StartListening(Events.JigMetaDataUpdated, OnJigMetaDataUpdated);

            var performance = JigSingleton<DataManager>.Instance.JigPerformance;
            performance.ToggleMovoJigSettingsPanel += ToggleMovoOptimization;
        }

        /// <summary>
        /// The DataManager and its JigPerformance may already be gone during teardown, so both are
        /// null-checked before unsubscribing.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.NewJigCreated, OnJigLoaded);
            EventManager.StopListening(Events.UploadThumbnailFinished, OnThumbnailUploaded);
            EventManager.StopListening(Events.ThumbnailTaken, OnThumbnailTaken);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            EventManager.StopListening(Events.WasHidden, OnHidden);
            EventManager.StopListening(Events.JigSaved, OnJigSaved);
            EventManager.StopListening(Events.JigMetaDataUpdated, OnJigMetaDataUpdated);

            _loadingIcon.rectTransform.DOKill();

            if (JigSingleton<DataManager>.Instance != null && JigSingleton<DataManager>.Instance.JigPerformance != null) {
                var performance = JigSingleton<DataManager>.Instance.JigPerformance;
                performance.ToggleMovoJigSettingsPanel -= ToggleMovoOptimization;
            }
        }

        /// <summary>
        /// Any metadata change rebuilds every control from the data, so edits made elsewhere appear
        /// here.
        /// </summary>
        private void OnJigMetaDataUpdated(object arg0, object arg1) => Init();

        protected override void OnDeviceOrientationChanged(bool isLandScapeLeft)
        {
            //If this panel is visible when the player slightly change device orientation, adjust the position so that the panel still in place
            if (_isVisible) {
                // Uses the same X that Show slides to, so the panel stays in its shown position.
                _targetRect.anchoredPosition = new Vector2(JigSingleton<UIController>.Instance.MainCanvasController.NavigationBarController.WidthWithOffset, _targetRect.anchoredPosition.y);
            }
        }
    }
}
