/*
 * Drives a right-hand editor panel built from a UI Toolkit layout, with one tab at a time for the
 * selected objects' transform, material and click action, a pivot editor, the current step's
 * viewpoint and animation group, a selected step-to-step transition, or a selected animation
 * group. The constructor looks up every named element, then registers each tab's handlers, and
 * stops before registering if any element is missing. SetLayoutMode records the tab and
 * SetLayoutForSelection shows or hides the sections. It then calls each tab's Set…Active method,
 * which subscribes to or drops that tab's events and refreshes its fields. Edits write straight to
 * element transforms, the pivot modifier, material controls, element actions, or the stage data's
 * AnimationGroups and TransitionOverrides. Most data edits push a history state, and stage edits
 * then notify the ribbon and the shared selection and lifecycle objects. Those objects are handed
 * in through the Init methods and may stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Actions;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.Core.ServerResponse;
using QuanoRen.Core.Sharing;
using QuanoRen.Core.Transitions;
using QuanoRen.Extensions;
using QuanoRen.FeatureFlags;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using SnapMode = QuanoRen.Core.SnapController.SnapMode;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Right-side panel that edits the selected element's transform, pivot, material and action,
    /// and the current step's viewpoint, animation groups and transitions.
    /// </summary>
    public class AdvancedToolsPanel : JigPanel, IAdvancedToolsPanel
    {
        /// <summary>
        /// Starts true and is cleared by Require whenever a named element is missing from the
        /// layout; the constructor then returns before registering any handler, and Show, Hide,
        /// Width and SetLayoutForSelection all check it, so a broken layout leaves the panel inert
        /// instead of failing on null fields.
        /// </summary>
        private bool _controlsReady = true;

        // UXML structure
        private readonly VisualElement _panel;
        private readonly ScrollView _body;
        private readonly Label _title;
        private readonly VisualElement _subtitleRow;
        private readonly VisualElement _subtitleIcon;
        private readonly Label _subtitle;
        private readonly JigTag _proTag;
        private readonly VisualElement _upgradeBanner;
        private readonly VisualElement _transformSection;
        private readonly VisualElement _actionSection;
        private readonly VisualElement _materialSection;
        private readonly VisualElement _pivotSection;
        private readonly VisualElement _viewpointSection;
        private readonly VisualElement _stepAnimationSection;
        private readonly VisualElement _transitionSection;
        private readonly VisualElement _transitionMotionSection;
        private readonly VisualElement _animationSection;
        /// <summary>
        /// Filled by RequireSection in lookup order: the nine sections from the constructor first,
        /// then MaterialAdvancedSection from QueryMaterial; MarkFirstSection walks this order to
        /// find the first visible section.
        /// </summary>
        private readonly List<VisualElement> _sections = new List<VisualElement>();

        /// <summary>
        /// Visibility throughout the panel is this class toggled by SetShown, and MarkFirstSection
        /// and OnStageChanged read it back to learn which sections are showing.
        /// </summary>
        private const string USS_HIDDEN = "jig-panel--hidden";
        private const string USS_SECTION_FIRST = "jig-panel__section--first";
        /// <summary>
        /// Fallback width in panel units for Width when the live layout width is NaN or not
        /// positive, as it is before the first layout pass.
        /// </summary>
        private const float DEFAULT_WIDTH = 301f;

        // Slide, the horizontal counterpart of JigPopup.Show(fromBottom: true).
        private ValueAnimation<float> _slideAnimation;
        /// <summary>
        /// Slide position from 0 (fully off to the right) to 1 (fully in); SetSlide keeps it in
        /// step with the translate style, and VisibleWidth multiplies Width by it.
        /// </summary>
        private float _slideProgress;

        // Set by replays of an earlier UI state, which must not animate.
        private bool _skipNextSlide;

        /// <summary>
        /// These five state objects are shared with other UI and are handed in by
        /// InitStepSelection, InitTransitions and InitAnimationGroups; each can still be null when
        /// a tab opens, so every use is guarded by a null check.
        /// </summary>
        private StepSelectionState _stepSelection;
        private TransitionSelectionState _transitionSelection;
        private TransitionLifecycleState _transitionLifecycle;
        private AnimationGroupSelectionState _animationSelection;
        private AnimationGroupLifecycleState _animationLifecycle;

        #region Object tab

        /// <summary>
        /// "0.###" keeps up to three decimals and drops trailing zeros, so 1.5 shows as "1.5" and
        /// 0.12345 as "0.123"; the rotation format does the same to two decimals and appends a
        /// degree sign.
        /// </summary>
        private const string POSITION_FORMAT = "0.###";
        private const string ROTATION_FORMAT = "0.##°";
        /// <summary>
        /// The percent sign in a .NET custom format multiplies by 100, so a scale of 1.25 shows as
        /// "125%" and 0.5 as "50%"; OnScaleAxisChanged divides by 100 to undo this.
        /// </summary>
        private const string SCALE_FORMAT = "0.#%";
        /// <summary>
        /// Shown in an axis whose value differs among the selected elements; ShowVector also
        /// disables the copy button when any axis holds it.
        /// </summary>
        private const string MISMATCH_VALUE = "-";

        /// <summary>
        /// Per-axis display text, reused on every refresh tick rather than allocated; FormatAxes
        /// fills them from the first element and MatchAxes marks differences from the others.
        /// </summary>
        private readonly string[] _positionText = new string[3];
        private readonly string[] _rotationText = new string[3];
        private readonly string[] _scaleText = new string[3];

        private JigTextButton _changePivotButton;
        private JigToggleButton _snapToFaceToggle;
        private JigToggleButton _snapToVertexToggle;
        private JigIconButton _snapToFloorButton;
        private JigIconButton _positionCopyButton;
        private JigIconButton _positionPasteButton;
        private JigIconButton _rotationCopyButton;
        private JigIconButton _rotationPasteButton;
        private JigToggleButton _uniformScaleToggle;
        private JigIconButton _scaleCopyButton;
        private JigIconButton _scalePasteButton;
        private JigVectorField _positionField;
        private JigVectorField _rotationField;
        private JigVectorField _scaleField;
        private VisualElement _snapBanner;
        private Label _snapBannerText;
        private Label _snapBannerSteps;

        private const string MIXED_TEXT = "Mixed";
        private const string TIME_PLACEHOLDER = "0 s";
        private const string TRANSPARENCY_LABEL = "Transparency";

        /// <summary>
        /// Captured from SelectionManager in InitTransform; the refresh tick and the axis handlers
        /// work on this list until the next InitTransform.
        /// </summary>
        private List<JigElement> _selectedJigElements;
        /// <summary>
        /// Every-frame refresh of the three vector fields, created paused in RegisterTransform and
        /// resumed or paused by SetTransformActive.
        /// </summary>
        private IVisualElementScheduledItem _transformRefresh;
        /// <summary>
        /// Mirrors the SnapController's allow and disable events so the snap tooltips can show the
        /// controller's reason text while snapping is disabled.
        /// </summary>
        private bool _transformSnapAllowed = true;
        /// <summary>
        /// One-time guards: the snap subscriptions and the click filter are added at most once for
        /// the panel's life, however often the tab is reopened.
        /// </summary>
        private bool _transformSnapEventsSubscribed;
        private bool _snapClickFilterAdded;

        /// <summary>
        /// True only when InitTransform has captured a non-empty selection; every transform handler
        /// returns early without it.
        /// </summary>
        private bool HasTransformSelection
            => _selectedJigElements != null && _selectedJigElements.Count > 0;

        /// <summary>
        /// Each Require here can clear _controlsReady, and the constructor checks that flag only
        /// after all the Query methods have run.
        /// </summary>
        private void QueryTransform()
        {
            _changePivotButton = Require<JigTextButton>("ChangePivotButton");
            _snapToFaceToggle = Require<JigToggleButton>("SnapToFaceToggle");
            _snapToVertexToggle = Require<JigToggleButton>("SnapToVertexToggle");
            _snapToFloorButton = Require<JigIconButton>("SnapToFloorButton");
            _positionCopyButton = Require<JigIconButton>("PositionCopyButton");
            _positionPasteButton = Require<JigIconButton>("PositionPasteButton");
            _rotationCopyButton = Require<JigIconButton>("RotationCopyButton");
            _rotationPasteButton = Require<JigIconButton>("RotationPasteButton");
            _uniformScaleToggle = Require<JigToggleButton>("UniformScaleToggle");
            _scaleCopyButton = Require<JigIconButton>("ScaleCopyButton");
            _scalePasteButton = Require<JigIconButton>("ScalePasteButton");
            _positionField = Require<JigVectorField>("PositionField");
            _rotationField = Require<JigVectorField>("RotationField");
            _scaleField = Require<JigVectorField>("ScaleField");
            _snapBanner = Require<VisualElement>("SnapBanner");
            _snapBannerText = Require<Label>("SnapBannerText");
            _snapBannerSteps = Require<Label>("SnapBannerSteps");
        }

        /// <summary>
        /// Called once from the constructor after every lookup has succeeded, so none of these
        /// fields is null here.
        /// </summary>
        private void RegisterTransform()
        {
            _changePivotButton.Text = "Change pivot";
            _changePivotButton.Style = JigTextButton.TextButtonStyle.Default;
            // Switching to the Pivot tab runs SetPivotActive(true) through SetLayoutForSelection,
            // which creates the pivot modifier for the selected element.
            _changePivotButton.clicked += () => SetLayoutMode(AdvancedToolsMode.Pivot);

            // The toggle's new state is passed through, so turning it off asks the GameManager to
            // stop that snap mode.
            _snapToFaceToggle.SelectedChanged += isOn =>
                GameManager.Instance.ToggleSnapping(isOn, SnapMode.ObjectToFace);

            _snapToVertexToggle.SelectedChanged += isOn =>
                GameManager.Instance.ToggleSnapping(isOn, SnapMode.ObjectToVertex);

            // The floor button is a one-shot action, so it always passes true instead of
            // reflecting a toggle state.
            _snapToFloorButton.clicked += () =>
                GameManager.Instance.ToggleSnapping(true, SnapMode.SnapToFloor);

            // Tab and Shift+Tab then move through the text fields of position, rotation and scale
            // as one ring, wrapping from the last scale field back to the first position field.
            CycleTabThrough(_positionField, _rotationField, _scaleField);

            // Each field reports the axis index and the raw text of the axis that changed; the
            // handlers parse the text and write only that axis unless uniform scale is on.
            _positionField.AxisChanged += OnPositionAxisChanged;
            _rotationField.AxisChanged += OnRotationAxisChanged;
            _scaleField.AxisChanged += OnScaleAxisChanged;

            // Edit end is used only to log the final value, so analytics gets one event per edit
            // rather than one per keystroke.
            _positionField.EditEnded += () => LogTransformEdited("Position");
            _rotationField.EditEnded += () => LogTransformEdited("Rotation");
            _scaleField.EditEnded += () => LogTransformEdited("Scale");

            _positionCopyButton.clicked += () => CopyTransform(_positionField, "Position");
            _rotationCopyButton.clicked += () => CopyTransform(_rotationField, "Rotation");
            _scaleCopyButton.clicked += () => CopyTransform(_scaleField, "Scale");

            // The named flag picks which property the ElementManager pastes, so each paste button
            // copies just one of position, rotation or scale.
            _positionPasteButton.clicked += () => PasteTransform(usePosition: true,
                property: "Position");
            _rotationPasteButton.clicked += () => PasteTransform(useRotation: true,
                property: "Rotation");
            _scalePasteButton.clicked += () => PasteTransform(useScale: true,
                property: "Scale");

            // Tooltip text is computed at hover time, so it reflects the selection count then; an
            // empty string makes ShowTooltip show nothing.
            AddTooltip(_changePivotButton,
                () => SelectionManager.Instance.SelectionCount != 1
                    ? "Please select a single object to change pivot" : string.Empty);
            // While snapping is disabled the tooltip shows the SnapController's reason text
            // instead of the action's name.
            AddTooltip(_snapToFaceToggle,
                () => _transformSnapAllowed ? "Snap object to face"
                    : GameManager.Instance.SnapController.GetSnapDisabledText(), longForm: true);
            AddTooltip(_snapToVertexToggle,
                () => _transformSnapAllowed ? "Snap object to vertex"
                    : GameManager.Instance.SnapController.GetSnapDisabledText(), longForm: true);
            AddTooltip(_snapToFloorButton, () => "Snap object to floor", longForm: true);
            AddTooltip(_uniformScaleToggle, () => "Uniform scale");
            foreach (var button in new[] { _positionCopyButton, _rotationCopyButton, _scaleCopyButton })
            {
                AddTooltip(button, () => "Copy");
            }
            foreach (var button in new[] { _positionPasteButton, _rotationPasteButton, _scalePasteButton })
            {
                AddTooltip(button, () => "Paste");
            }

            // The snap banner starts hidden and the position field visible; the two are always
            // swapped together by SetSnapBannerShown.
            SetSnapBannerShown(false);

            // Values are refreshed on an every-frame tick that is paused while the section is inactive.
            _transformRefresh = schedule.Execute(RefreshTransformValues).Every(0);
            _transformRefresh.Pause();
        }

        /// <summary>
        /// Deactivation only pauses the tick. Activation has no early-return guard and reruns
        /// InitTransform on every layout pass that keeps the tab active, which re-reads the
        /// selection each time.
        /// </summary>
        private void SetTransformActive(bool active)
        {
            if (!active)
            {
                _transformRefresh.Pause();
                return;
            }

            // Both calls are guarded by their own flags, so repeating them on later activations
            // costs only a flag check.
            AddPanelToSnapClickFilter();
            SubscribeToTransformSnapping();
            InitTransform();
            // An immediate refresh fills the fields before the next scheduled tick, so a newly
            // opened tab never shows the previous selection's values.
            RefreshTransformValues();
            _transformRefresh.Resume();
        }

        private void InitTransform()
        {
            var selection = SelectionManager.Instance;
            _selectedJigElements = selection.SelectedJigElements;

            // The section is disabled, not hidden, when the account lacks the property panel;
            // SetLayoutForSelection shows the upgrade banner in that case.
            _transformSection.SetEnabled(AccountManager.Instance.IsPropertyPanelAllowed);

            var selectionCount = selection.SelectionCount;
            var supportsPivotEditing = selection.SelectionSupportsPivotEditing;

            // Pivot editing is shown whenever the selection supports it but enabled only for
            // exactly one element, matching the tooltip registered for the button.
            SetShown(_changePivotButton, supportsPivotEditing);
            _changePivotButton.SetEnabled(supportsPivotEditing && selectionCount == 1);

            var supportsSnapping = selection.SelectionSupportsSnapping;

            SetShown(_snapToFaceToggle, supportsSnapping);
            SetShown(_snapToVertexToggle, supportsSnapping);
            SetShown(_snapToFloorButton, supportsSnapping);

            var supportsTransformCopyPaste = selection.SelectionSupportsTransformCopyPaste;

            // All six copy and paste buttons share one capability flag, so they appear or
            // disappear together.
            foreach (var button in new VisualElement[]
                     {
                         _positionCopyButton, _positionPasteButton, _rotationCopyButton,
                         _rotationPasteButton, _scaleCopyButton, _scalePasteButton
                     })
            {
                SetShown(button, supportsTransformCopyPaste);
            }

            // Re-initialising the selection also ends any snap in progress, since the snap was
            // started for the previous selection.
            if (GameManager.Instance.IsSnapping)
            {
                GameManager.Instance.StopSnapping();
            }
        }

        /// <summary>
        /// Formats the first element's values, then blanks any axis where another element's
        /// formatted value differs, so comparison happens at display precision: x of 1.2 and 1.2004
        /// both show "1.2" and count as equal, while 1.2 and 1.3 give "-".
        /// </summary>
        private void RefreshTransformValues()
        {
            if (!HasTransformSelection)
            {
                return;
            }

            var first = _selectedJigElements[0];
            FormatAxes(first.transform.localPosition, POSITION_FORMAT, _positionText);
            FormatAxes(first.transform.localEulerAngles, ROTATION_FORMAT, _rotationText);
            // Scale goes through GetElementScale so legacy-scaled models are compared and shown in
            // the same units that OnScaleAxisChanged accepts.
            FormatAxes(GetElementScale(first), SCALE_FORMAT, _scaleText);

            for (var i = 1; i < _selectedJigElements.Count; i++)
            {
                var element = _selectedJigElements[i];
                MatchAxes(element.transform.localPosition, POSITION_FORMAT, _positionText);
                MatchAxes(element.transform.localEulerAngles, ROTATION_FORMAT, _rotationText);
                MatchAxes(GetElementScale(element), SCALE_FORMAT, _scaleText);
            }

            // ShowVector writes without notify; firing AxisChanged here would write the displayed,
            // rounded text back onto every selected element each frame.
            ShowVector(_positionField, _positionCopyButton, _positionText);
            ShowVector(_rotationField, _rotationCopyButton, _rotationText);
            ShowVector(_scaleField, _scaleCopyButton, _scaleText);
        }

        private static void FormatAxes(Vector3 value, string format, string[] text)
        {
            for (var i = 0; i < 3; i++)
            {
                text[i] = value[i].ToString(format);
            }
        }

        private static void MatchAxes(Vector3 value, string format, string[] text)
        {
            for (var i = 0; i < 3; i++)
            {
                // An axis already marked as mismatched stays so, whatever later elements hold.
                if (text[i] == MISMATCH_VALUE)
                {
                    continue;
                }

                if (value[i].ToString(format) != text[i])
                {
                    text[i] = MISMATCH_VALUE;
                }
            }
        }

        private static void ShowVector(JigVectorField field, VisualElement copyButton, string[] text)
        {
            field.SetValuesWithoutNotify(text[0], text[1], text[2]);
            // Copy is only offered when every axis shows a single value, because CopyTransform
            // copies the first element and a partly mixed display would not match it.
            copyButton.SetEnabled(text[0] != MISMATCH_VALUE && text[1] != MISMATCH_VALUE && text[2] != MISMATCH_VALUE);
        }

        /// <summary>
        /// Models that are not true scale have their local scale divided by the global legacy
        /// scale, so the field shows scale relative to the model's own size; an element with no
        /// model is treated as true scale.
        /// </summary>
        private static Vector3 GetElementScale(JigElement element)
        {
            var isTrueScale = element.GetJigModel()?.IsTrueScale ?? true;
            return isTrueScale
                ? element.transform.localScale
                : element.transform.localScale / GlobalSettings.LegacyGlobalScale;
        }

        /// <summary>
        /// Writes only the edited axis on each element, keeping each element's own other axes:
        /// elements at x = 1 and x = 5 both keep those x values when y is set to 2.
        /// </summary>
        private void OnPositionAxisChanged(int axis, string value)
        {
            // No suffix is trimmed for position, and empty input parses as 0; text that fails to
            // parse leaves every element untouched.
            if (!HasTransformSelection || !TryParseAxis(value, default, 0f, out var number))
            {
                return;
            }

            foreach (var element in _selectedJigElements)
            {
                var t = element.transform;
                var position = t.localPosition;
                position[axis] = number;
                t.localPosition = position;
            }
        }

        /// <summary>
        /// Same per-axis write as position but on Euler angles, with the degree sign trimmed first;
        /// the next refresh shows whatever Euler angles the transform reports back.
        /// </summary>
        private void OnRotationAxisChanged(int axis, string value)
        {
            if (!HasTransformSelection || !TryParseAxis(value, '°', 0f, out var number))
            {
                return;
            }

            foreach (var element in _selectedJigElements)
            {
                var t = element.transform;
                var euler = t.localEulerAngles;
                euler[axis] = number;
                t.localEulerAngles = euler;
            }
        }

        /// <summary>
        /// The typed number is a percentage; empty input means 100%, so clearing the field restores
        /// the element to scale 1.
        /// </summary>
        private void OnScaleAxisChanged(int axis, string value)
        {
            if (!HasTransformSelection || !TryParseAxis(value, '%', 100f, out var number))
            {
                return;
            }

            // With uniform scale on, the typed value is written to all three axes, not just the
            // edited one.
            var uniform = _uniformScaleToggle.Selected;
            foreach (var element in _selectedJigElements)
            {
                var isTrueScale = element.GetJigModel()?.IsTrueScale ?? true;
                // Inverse of GetElementScale: 50% on a true-scale model gives a factor of 0.5,
                // while a legacy model's factor is also multiplied by the global legacy scale.
                var factor = (isTrueScale ? number : number * GlobalSettings.LegacyGlobalScale) / 100f;
                var scale = element.transform.localScale;
                for (var i = 0; i < 3; i++)
                {
                    if (i == axis || uniform)
                    {
                        scale[i] = factor;
                    }
                }
                element.transform.localScale = scale;
            }
        }

        // Strips the unit suffix; empty input falls back to the axis's neutral value.
        private static bool TryParseAxis(string value, char suffix, float emptyValue, out float result)
        {
            // The default char means no suffix; Trim takes the suffix off both ends only, so a
            // degree sign inside the text still fails parsing and the edit is ignored.
            if (suffix != default)
            {
                value = value.Trim(suffix);
            }
            // Empty input after trimming counts as success with the axis's neutral value, so
            // clearing a field resets it rather than being rejected.
            if (string.IsNullOrEmpty(value))
            {
                result = emptyValue;
                return true;
            }
            return StringExtensions.TryParseFloatInput(value, out result);
        }

        private void LogTransformEdited(string property)
        {
            // Logs the first selected element's value only, so a multi-selection edit produces one
            // analytics event.
            if (!HasTransformSelection)
            {
                return;
            }

            var t = _selectedJigElements[0].transform;
            // Anything other than Position or Rotation is logged as scale; the raw local scale is
            // logged, not the legacy-adjusted value the field shows.
            var value = property == "Position" ? t.localPosition.ToString("F3")
                : property == "Rotation" ? t.localEulerAngles.ToString("F2")
                : t.localScale.ToString("F3");
            JigAnalytics.LogElementPropertyModified("Property panel", property, value);
        }

        private void CopyTransform(JigVectorField field, string property)
        {
            // Copying reads the first selected element, which is only offered when all axes match,
            // so it equals what every selected element shows.
            if (!HasTransformSelection)
            {
                return;
            }

            ElementManager.Instance.CopyElementProperties(_selectedJigElements[0], true);
            // The brief highlight marks which field was copied; ElementManager holds the copied
            // element's properties for later pastes.
            field.Highlight(0.3f);
            JigAnalytics.LogCopyButtonClicked("Property panel", property);
        }

        // Paste copies the chosen properties of the copied element onto everything selected.
        private static void PasteTransform(bool usePosition = false, bool useRotation = false,
            bool useScale = false, string property = "")
        {
            // Paste needs no local selection check; ElementManager applies the chosen property
            // from its copied element to the current selection.
            ElementManager.Instance.PasteElementProperties(usePosition, useRotation, useScale);
            JigAnalytics.LogPasteButtonClicked("Property panel", property);
        }

        private void SubscribeToTransformSnapping()
        {
            // Subscriptions are made once and kept for the panel's life; the flag stops repeated
            // activations from stacking duplicate handlers.
            if (_transformSnapEventsSubscribed)
            {
                return;
            }

            _transformSnapEventsSubscribed = true;

            var snapController = GameManager.Instance.SnapController;
            snapController.OnStartedSnapObjectToFace += () => ShowTransformSnapUI(SnapMode.ObjectToFace);
            snapController.OnStartedSnapObjectToVertex += () => ShowTransformSnapUI(SnapMode.ObjectToVertex);
            // Both snap-point events run the same handler, which moves the step label to "2/2" and
            // reloads the instruction text from the controller.
            snapController.OnPlacedFirstSnapPoint += ProgressTransformSnapUI;
            snapController.OnPlacedSecondSnapPoint += ProgressTransformSnapUI;
            // Ending a snap in any mode clears both toggles and puts the position field back in
            // place of the banner.
            snapController.OnEndedSnapping += HideTransformSnapUI;
            snapController.OnSnapAllowed += () => SetTransformSnapAllowed(true);
            snapController.OnSnapDisabled += () => SetTransformSnapAllowed(false);
        }

        private void AddPanelToSnapClickFilter()
        {
            // Without an attached panel there is no matching event handler to find; the flag stays
            // false so the next activation tries again.
            if (_snapClickFilterAdded || panel == null)
            {
                return;
            }

            // Finds the scene's PanelEventHandler that serves this panel and registers its
            // GameObject with the SnapController, so clicks on the panel can be told apart from
            // clicks in the scene; the search stops at the first match.
            foreach (var eventHandler in UnityEngine.Object.FindObjectsByType<PanelEventHandler>())
            {
                if (eventHandler.panel == panel)
                {
                    GameManager.Instance.SnapController.AddUIClickFilter(eventHandler.gameObject);
                    _snapClickFilterAdded = true;
                    return;
                }
            }
        }

        private void ShowTransformSnapUI(SnapMode mode)
        {
            // Set without notify so reflecting the controller's mode does not fire SelectedChanged
            // and call ToggleSnapping again.
            _snapToFaceToggle.SetSelectedWithoutNotify(mode == SnapMode.ObjectToFace);
            _snapToVertexToggle.SetSelectedWithoutNotify(mode == SnapMode.ObjectToVertex);
            SetSnapBannerShown(true);
            _snapBannerText.text = GameManager.Instance.SnapController.GetCurrentInstructionText();
            // A new snap always starts at the first of its two points.
            _snapBannerSteps.text = "1/2";
        }

        private void ProgressTransformSnapUI()
        {
            _snapBannerText.text = GameManager.Instance.SnapController.GetCurrentInstructionText();
            _snapBannerSteps.text = "2/2";
        }

        private void HideTransformSnapUI()
        {
            _snapToFaceToggle.SetSelectedWithoutNotify(false);
            _snapToVertexToggle.SetSelectedWithoutNotify(false);
            SetSnapBannerShown(false);
            // The step label is reset so the next snap starts at "1/2" even if this one ended
            // after its first point.
            _snapBannerSteps.text = "1/2";
        }

        private void SetSnapBannerShown(bool shown)
        {
            SetShown(_snapBanner, shown);
            // The banner takes the position field's place, since snapping sets the position while
            // it runs.
            SetShown(_positionField, !shown);
        }

        private void SetTransformSnapAllowed(bool allowed)
        {
            _transformSnapAllowed = allowed;
            // Only the face and vertex toggles depend on this; the floor button stays enabled.
            _snapToFaceToggle.SetEnabled(allowed);
            _snapToVertexToggle.SetEnabled(allowed);
        }

        #endregion

        #region Pivot tab

        /// <summary>
        /// Pivot fields use the same precision as the object fields, so a pivot copied from the
        /// display matches the object's shown values.
        /// </summary>
        private const string PIVOT_POSITION_FORMAT = "0.###";
        private const string PIVOT_ROTATION_FORMAT = "0.##°";

        private JigIconButton _pivotHelpButton;
        private JigIconButton _pivotCentreButton;
        private JigIconButton _pivotResetButton;
        private JigIconButton _pivotEditPositionButton;
        private JigToggleButton _pivotSnapToFaceToggle;
        private JigToggleButton _pivotSnapToVertexToggle;
        private JigToggleButton _pivotUniformPositionToggle;
        private JigIconButton _pivotPositionCopyButton;
        private JigIconButton _pivotPositionPasteButton;
        private JigVectorField _pivotPositionField;
        private VisualElement _pivotSnapBanner;
        private Label _pivotSnapBannerText;
        private JigIconButton _pivotEditRotationButton;
        private JigToggleButton _pivotUniformRotationToggle;
        private JigIconButton _pivotRotationCopyButton;
        private JigIconButton _pivotRotationPasteButton;
        private JigVectorField _pivotRotationField;
        private JigButton _pivotCancelButton;
        private JigButton _pivotSaveButton;

        /// <summary>
        /// Every-frame refresh of the pivot fields and Save button, resumed only while the Pivot
        /// tab is active.
        /// </summary>
        private IVisualElementScheduledItem _pivotRefresh;
        /// <summary>
        /// Guards SetPivotActive so the repeated calls from each layout pass create or destroy the
        /// pivot modifier only on a real change.
        /// </summary>
        private bool _pivotActive;
        private bool _pivotSnapEventsSubscribed;

        // Shared between panels and models for the duration of a session.
        private static Vector3? _copiedPivotPosition;
        /// <summary>
        /// Static, so a copied pivot position or rotation outlives this panel and can be pasted
        /// onto another element's pivot; each stays null until its copy button is first pressed,
        /// and RefreshPivot enables the paste buttons only when a value is held.
        /// </summary>
        private static Vector3? _copiedPivotRotation;

        private void QueryPivot()
        {
            _pivotHelpButton = Require<JigIconButton>("PivotHelpButton");
            _pivotCentreButton = Require<JigIconButton>("PivotCentreButton");
            _pivotResetButton = Require<JigIconButton>("PivotResetButton");
            _pivotEditPositionButton = Require<JigIconButton>("PivotEditPositionButton");
            _pivotSnapToFaceToggle = Require<JigToggleButton>("PivotSnapToFaceToggle");
            _pivotSnapToVertexToggle = Require<JigToggleButton>("PivotSnapToVertexToggle");
            _pivotUniformPositionToggle = Require<JigToggleButton>("PivotUniformPositionToggle");
            _pivotPositionCopyButton = Require<JigIconButton>("PivotPositionCopyButton");
            _pivotPositionPasteButton = Require<JigIconButton>("PivotPositionPasteButton");
            _pivotPositionField = Require<JigVectorField>("PivotPositionField");
            _pivotSnapBanner = Require<VisualElement>("PivotSnapBanner");
            _pivotSnapBannerText = Require<Label>("PivotSnapBannerText");
            _pivotEditRotationButton = Require<JigIconButton>("PivotEditRotationButton");
            _pivotUniformRotationToggle = Require<JigToggleButton>("PivotUniformRotationToggle");
            _pivotRotationCopyButton = Require<JigIconButton>("PivotRotationCopyButton");
            _pivotRotationPasteButton = Require<JigIconButton>("PivotRotationPasteButton");
            _pivotRotationField = Require<JigVectorField>("PivotRotationField");
            _pivotCancelButton = Require<JigButton>("PivotCancelButton");
            _pivotSaveButton = Require<JigButton>("PivotSaveButton");
        }

        /// <summary>
        /// Every pivot button goes through WithPivot or SetPivotAxis, which do nothing when no
        /// pivot modifier exists.
        /// </summary>
        private void RegisterPivot()
        {
            _pivotHelpButton.clicked += () => ShowHelpHint(PivotHelp, _pivotHelpButton);
            _pivotCentreButton.clicked += () => WithPivot(pivot => pivot.CenterPivot());
            _pivotResetButton.clicked += () => WithPivot(pivot => pivot.Reset());

            // Manual edit hands the pivot to a gizmo and stops any snap in progress, so the two
            // kinds of placement never run at once.
            _pivotEditPositionButton.clicked += () => EditPivotWithGizmo(GizmoType.Position);
            _pivotEditRotationButton.clicked += () => EditPivotWithGizmo(GizmoType.Rotation);

            _pivotSnapToFaceToggle.SelectedChanged += isOn =>
                GameManager.Instance.ToggleSnapping(isOn, SnapMode.PivotToFace);

            _pivotSnapToVertexToggle.SelectedChanged += isOn =>
                GameManager.Instance.ToggleSnapping(isOn, SnapMode.PivotToVertex);

            CycleTabThrough(_pivotPositionField, _pivotRotationField);

            // Both vector fields share SetPivotAxis and differ only in their uniform toggle,
            // suffix and the getter and setter on the pivot modifier.
            _pivotPositionField.AxisChanged += (axis, value) => SetPivotAxis(axis, value,
                uniformToggle: _pivotUniformPositionToggle, suffix: default,
                get: pivot => pivot.GetLocalPosition(),
                set: (pivot, v) => pivot.SetLocalPosition(v.x, v.y, v.z));

            _pivotRotationField.AxisChanged += (axis, value) => SetPivotAxis(axis, value,
                uniformToggle: _pivotUniformRotationToggle, suffix: '°',
                get: pivot => pivot.GetLocalEulerAngle(),
                set: (pivot, v) => pivot.SetLocalEulerAngle(v.x, v.y, v.z));

            // Copy reads the modifier's current local value, which may include unsaved edits.
            _pivotPositionCopyButton.clicked += () => WithPivot(pivot =>
            {
                _copiedPivotPosition = pivot.GetLocalPosition();
                _pivotPositionField.Highlight(0.3f);
            });
            _pivotRotationCopyButton.clicked += () => WithPivot(pivot =>
            {
                _copiedPivotRotation = pivot.GetLocalEulerAngle();
                _pivotRotationField.Highlight(0.3f);
            });
            _pivotPositionPasteButton.clicked += () => WithPivot(pivot =>
            {
                // Paste does nothing until a value has been copied.
                if (_copiedPivotPosition is Vector3 position)
                {
                    pivot.SetLocalPosition(position.x, position.y, position.z);
                }
            });
            _pivotRotationPasteButton.clicked += () => WithPivot(pivot =>
            {
                if (_copiedPivotRotation is Vector3 rotation)
                {
                    pivot.SetLocalEulerAngle(rotation.x, rotation.y, rotation.z);
                }
            });

            _pivotSaveButton.clicked += OnPivotSaveClicked;
            _pivotCancelButton.clicked += OnPivotCancelClicked;

            AddTooltip(_pivotCentreButton, () => "Center");
            AddTooltip(_pivotResetButton, () => "Restore default values");
            AddTooltip(_pivotEditPositionButton, () => "Edit position manually");
            AddTooltip(_pivotEditRotationButton, () => "Edit rotation manually");
            AddTooltip(_pivotSnapToFaceToggle, () => "Snap pivot to face");
            AddTooltip(_pivotSnapToVertexToggle, () => "Snap pivot to vertex");
            foreach (var button in new[] { _pivotPositionCopyButton, _pivotRotationCopyButton })
            {
                AddTooltip(button, () => "Copy");
            }
            foreach (var button in new[] { _pivotPositionPasteButton, _pivotRotationPasteButton })
            {
                AddTooltip(button, () => "Paste");
            }

            SetPivotSnapBannerShown(false);

            // Created paused; SetPivotActive resumes it only while the pivot modifier exists.
            _pivotRefresh = schedule.Execute(RefreshPivot).Every(0);
            _pivotRefresh.Pause();
        }

        private void SetPivotActive(bool active)
        {
            // The layout pass calls this on every mode change, so it acts only when the Pivot tab
            // is actually opened or left.
            if (active == _pivotActive)
            {
                return;
            }
            _pivotActive = active;

            if (active)
            {
                AddPanelToSnapClickFilter();
                SubscribeToPivotSnapping();

                // The modifier is created even when the selection yields no JigElement, but it is
                // initialised on a target only when one exists.
                var pivotModifier = ElementManager.Instance.GetOrCreatePivotModifier();
                var target = SelectionManager.Instance.SelectedElement.JigElement();
                if (target != null)
                {
                    pivotModifier.Init(target);
                }

                // Save starts disabled; the refresh tick enables it once HasChanges reports an
                // edit.
                _pivotSaveButton.SetEnabled(false);
                // Removing before adding keeps exactly one OnPivotDestroyed handler if the same
                // modifier instance is returned again.
                pivotModifier.OnDestroyEvent -= OnPivotDestroyed;
                pivotModifier.OnDestroyEvent += OnPivotDestroyed;
                RefreshPivot();
                _pivotRefresh.Resume();
            }
            else
            {
                _pivotRefresh.Pause();
                // The help popover is anchored in the Pivot tab, so it is closed with the tab.
                HideHelpHint(PivotHelp);

                // ElementManager can be gone while the scene is being torn down, so its absence is
                // checked before looking for a modifier.
                if (ElementManager.Instance != null
                    && ElementManager.Instance.TryGetPivotModifier(out var pivotModifier))
                {
                    pivotModifier.OnDestroyEvent -= OnPivotDestroyed;
                    // The argument passed to Destroy is whether the panel is going back to the
                    // Object tab rather than to another tab.
                    pivotModifier.Destroy(CurrentMode == AdvancedToolsMode.Object);
                }
            }
        }

        private void OnPivotDestroyed()
        {
            // A modifier destroyed while the Pivot tab is showing sends the panel back to the
            // Object tab; if the panel has already moved elsewhere it stays where it is.
            if (CurrentMode == AdvancedToolsMode.Pivot)
            {
                SetLayoutMode(AdvancedToolsMode.Object);
            }
        }

        // A pivot modifier still alive outside the Object and Pivot tabs is being torn down, so
        // selection events that arrive meanwhile are ignored.
        private bool IsPivotTearingDown
        {
            get
            {
                // True when the panel has already left both the Object and Pivot tabs while a
                // pivot modifier still exists; OnSelectionChanged ignores selection events in that
                // window.
                return CurrentMode != AdvancedToolsMode.Object
                    && CurrentMode != AdvancedToolsMode.Pivot
                    && ElementManager.Instance != null
                    && ElementManager.Instance.TryGetPivotModifier(out _);
            }
        }

        private void RefreshPivot()
        {
            // Runs each frame while active; if the modifier has been destroyed elsewhere it simply
            // shows the previous values.
            if (!ElementManager.Instance.TryGetPivotModifier(out var pivot))
            {
                return;
            }

            // Save follows the modifier's own change tracking, so undoing an edit by hand can turn
            // Save off again.
            _pivotSaveButton.SetEnabled(pivot.HasChanges());
            if (pivot.GetTargetElement(out var target))
            {
                // The subtitle names the pivot's target, replacing the selection label
                // RefreshHeader set.
                SetCustomSelectionLabel(target.GetDisplayName());
            }

            var localPosition = pivot.GetLocalPosition();
            _pivotPositionField.SetValuesWithoutNotify(
                localPosition.x.ToString(PIVOT_POSITION_FORMAT),
                localPosition.y.ToString(PIVOT_POSITION_FORMAT),
                localPosition.z.ToString(PIVOT_POSITION_FORMAT));

            var localRotation = pivot.GetLocalEulerAngle();
            _pivotRotationField.SetValuesWithoutNotify(
                localRotation.x.ToString(PIVOT_ROTATION_FORMAT),
                localRotation.y.ToString(PIVOT_ROTATION_FORMAT),
                localRotation.z.ToString(PIVOT_ROTATION_FORMAT));

            // Paste buttons follow the static copied values, which another panel may have set.
            _pivotPositionPasteButton.SetEnabled(_copiedPivotPosition.HasValue);
            _pivotRotationPasteButton.SetEnabled(_copiedPivotRotation.HasValue);
        }

        private static void EditPivotWithGizmo(GizmoType type)
        {
            // Turning on the gizmo is paired with stopping snapping so a snap in progress cannot
            // move the pivot under the gizmo.
            GizmoManager.Instance.TurnOnGizmo(type);
            GameManager.Instance.StopSnapping();
        }

        // A uniform axis fans the value out to all three axes.
        private static void SetPivotAxis(int axis, string value, JigToggleButton uniformToggle, char suffix,
            Func<PivotModifier, Vector3> get, Action<PivotModifier, Vector3> set)
        {
            // Reads the modifier's current vector, replaces the edited axis, or all three when the
            // uniform toggle is on, and writes it back: with uniform on, typing 2 in y gives (2,
            // 2, 2). Text that fails to parse after the suffix is trimmed leaves the pivot
            // unchanged.
            if (!ElementManager.Instance.TryGetPivotModifier(out var pivot))
            {
                return;
            }

            if (suffix != default)
            {
                value = value.Trim(suffix);
            }
            if (!StringExtensions.TryParseFloatInput(value, out var number))
            {
                return;
            }

            var vector = get(pivot);
            for (var i = 0; i < 3; i++)
            {
                if (i == axis || uniformToggle.Selected)
                {
                    vector[i] = number;
                }
            }
            set(pivot, vector);
        }

        private static void WithPivot(Action<PivotModifier> action)
        {
            // Central guard for pivot buttons: with no live modifier the action is skipped
            // silently.
            if (ElementManager.Instance.TryGetPivotModifier(out var pivot))
            {
                action(pivot);
            }
        }

        private void OnPivotSaveClicked()
        {
            // Apply comes before Destroy, so the edits are committed before the modifier is
            // removed.
            WithPivot(pivot =>
            {
                pivot.Apply();
                pivot.Destroy(true);
            });
            // Switching to the Object tab then runs SetPivotActive(false) through the layout pass.
            SetLayoutMode(AdvancedToolsMode.Object);
        }

        private void OnPivotCancelClicked()
        {
            // Cancel destroys the modifier without applying it, so its edits are discarded.
            WithPivot(pivot => pivot.Destroy(true));
            SetLayoutMode(AdvancedToolsMode.Object);
            JigAnalytics.LogCustomPivotCancelled();
        }

        private void SubscribeToPivotSnapping()
        {
            // Subscribed once and kept for the panel's life, like the transform snap events.
            if (_pivotSnapEventsSubscribed)
            {
                return;
            }

            _pivotSnapEventsSubscribed = true;

            var snapController = GameManager.Instance.SnapController;
            snapController.OnStartedSnapPivotToFace += () => ShowPivotSnapUI(SnapMode.PivotToFace);
            snapController.OnStartedSnapPivotToVertex += () => ShowPivotSnapUI(SnapMode.PivotToVertex);
            // Ending any snap clears the pivot toggles too; the object toggles are cleared by
            // their own handler on the same event.
            snapController.OnEndedSnapping += HidePivotSnapUI;
        }

        private void ShowPivotSnapUI(SnapMode mode)
        {
            _pivotSnapToFaceToggle.SetSelectedWithoutNotify(mode == SnapMode.PivotToFace);
            _pivotSnapToVertexToggle.SetSelectedWithoutNotify(mode == SnapMode.PivotToVertex);
            SetPivotSnapBannerShown(true);
            // Instruction text is read from the SnapController at the moment the snap starts.
            _pivotSnapBannerText.text = GameManager.Instance.SnapController.GetCurrentInstructionText();
        }

        private void HidePivotSnapUI()
        {
            _pivotSnapToFaceToggle.SetSelectedWithoutNotify(false);
            _pivotSnapToVertexToggle.SetSelectedWithoutNotify(false);
            SetPivotSnapBannerShown(false);
        }

        private void SetPivotSnapBannerShown(bool shown)
        {
            SetShown(_pivotSnapBanner, shown);
            // The pivot banner replaces the pivot position field while a snap runs, as the object
            // banner does for position.
            SetShown(_pivotPositionField, !shown);
        }

        #endregion

        #region Steps & Viewpoint tab

        private JigIconButton _stepAnimationHelpButton;
        private JigIconButton _stepAnimationAddButton;
        private JigIconButton _stepAnimationRemoveButton;
        private VisualElement _stepAnimationBanner;
        private Label _stepAnimationBannerText;
        private VisualElement _stepAnimationGroup;
        private VisualElement _stepAnimationGroupIcon;
        private Label _stepAnimationGroupType;
        private Label _stepAnimationGroupSteps;
        private JigLink _stepAnimationGroupEditLink;
        /// <summary>
        /// Built in RegisterSteps over a delegate that reads the stage data's current
        /// AnimationGroups list each call, so lookups see whatever list the data holds at that
        /// moment, or nothing while DataManager is absent.
        /// </summary>
        private AnimationGroupRegistry _animationRegistry;
        /// <summary>
        /// Cached by RefreshStepAnimationEligibility; the add button's tooltip reads its Reason at
        /// hover time.
        /// </summary>
        private AnimationGroupCreationEligibility.Result _lastEligibility;
        /// <summary>
        /// The group on the step card; the Edit link selects it, which opens the Animation tab.
        /// </summary>
        private AnimationGroup _stepAnimationShownGroup;

        // Empty offers Create; Editing shows the preview and its tools; Success is Editing for a
        // short while after an Update.
        private enum ViewpointState { Empty, Editing, Success }

        private JigIconButton _viewpointHelpButton;
        private JigIconButton _viewpointCreateButton;
        private JigIconButton _viewpointSpreadButton;
        private JigIconButton _viewpointDeleteButton;
        private VisualElement _viewpointContent;
        private VisualElement _viewpointPreview;
        private VisualElement _viewpointPreviewTint;
        private VisualElement _viewpointPreviewEye;
        private Label _viewpointPreviewLabel;
        private JigButton _viewpointUpdateButton;

        /// <summary>
        /// Guards SetStepsActive so subscriptions are added and removed once per opening of the
        /// Steps tab.
        /// </summary>
        private bool _stepsActive;
        private ViewpointState _viewpointState;
        /// <summary>
        /// Pending return from Success to Editing; SetViewpointState pauses and drops it on every
        /// state change, so at most one is pending.
        /// </summary>
        private IVisualElementScheduledItem _viewpointSuccessTimeout;
        /// <summary>
        /// Component looked up on the main camera the first time the Steps tab opens; while it
        /// exists, its move event keeps the Update button's enabled state current.
        /// </summary>
        private bl_CameraOrbit _cameraOrbit;

        /// <summary>
        /// Milliseconds the Update button stays in its Success style before SetViewpointState
        /// returns to Editing.
        /// </summary>
        private const long VIEWPOINT_SUCCESS_MS = 2000L;
        /// <summary>
        /// Preview size in panel units used when the preview element has no layout yet.
        /// </summary>
        private const float PREVIEW_DEFAULT_WIDTH = 268f;
        private const float PREVIEW_DEFAULT_HEIGHT = 200f;
        private const string USS_PREVIEW_IMAGE = "advanced-tools__viewpoint-preview--image";
        /// <summary>
        /// Alpha applied to the theme colour for the preview's tint layer.
        /// </summary>
        private const float VIEWPOINT_TINT_ALPHA = 0.25f;

        private void QuerySteps()
        {
            _stepAnimationHelpButton = Require<JigIconButton>("StepAnimationHelpButton");
            _stepAnimationAddButton = Require<JigIconButton>("StepAnimationAddButton");
            _stepAnimationRemoveButton = Require<JigIconButton>("StepAnimationRemoveButton");
            _stepAnimationBanner = Require<VisualElement>("StepAnimationBanner");
            _stepAnimationBannerText = Require<Label>("StepAnimationBannerText");
            _stepAnimationGroup = Require<VisualElement>("StepAnimationGroup");
            _stepAnimationGroupIcon = Require<VisualElement>("StepAnimationGroupIcon");
            _stepAnimationGroupType = Require<Label>("StepAnimationGroupType");
            _stepAnimationGroupSteps = Require<Label>("StepAnimationGroupSteps");
            _stepAnimationGroupEditLink = Require<JigLink>("StepAnimationGroupEdit");

            _viewpointHelpButton = Require<JigIconButton>("ViewpointHelpButton");
            _viewpointCreateButton = Require<JigIconButton>("ViewpointCreateButton");
            _viewpointSpreadButton = Require<JigIconButton>("ViewpointSpreadButton");
            _viewpointDeleteButton = Require<JigIconButton>("ViewpointDeleteButton");
            _viewpointContent = Require<VisualElement>("ViewpointContent");
            _viewpointPreview = Require<VisualElement>("ViewpointPreview");
            _viewpointPreviewTint = Require<VisualElement>("ViewpointPreviewTint");
            _viewpointPreviewEye = Require<VisualElement>("ViewpointPreviewEye");
            _viewpointPreviewLabel = Require<Label>("ViewpointPreviewLabel");
            _viewpointUpdateButton = Require<JigButton>("ViewpointUpdateButton");
        }

        private void RegisterSteps()
        {
            // The getter tolerates a missing DataManager or stage data by returning null.
            _animationRegistry = new AnimationGroupRegistry(
                () => DataManager.Instance != null
                    ? DataManager.Instance.JigData?.JigStageData?.AnimationGroups
                    : null);

            _stepAnimationHelpButton.clicked += () => ShowHelpHint(AnimationHelp, _stepAnimationHelpButton);
            _stepAnimationAddButton.clicked += AddAnimationGroup;
            _stepAnimationRemoveButton.clicked += OnRemoveAnimationGroupClicked;
            _stepAnimationGroupEditLink.Text = "Edit";
            // The card's Edit link selects the shown group, and that selection switches the panel
            // to the Animation tab through OnAnimationGroupSelected.
            _stepAnimationGroupEditLink.clicked += () =>
            {
                if (_stepAnimationShownGroup != null)
                {
                    _animationSelection?.Select(_stepAnimationShownGroup);
                }
            };
            // Tooltip text follows the last eligibility reason, so a disabled add button explains
            // why.
            AddTooltip(_stepAnimationAddButton,
                () => AnimationGroupCreationEligibility.GetTooltipText(_lastEligibility.Reason),
                longForm: true);

            _viewpointHelpButton.clicked += () => ShowHelpHint(ViewpointHelp, _viewpointHelpButton);
            _viewpointCreateButton.clicked += OnCreateViewpointClicked;
            _viewpointSpreadButton.clicked += ShowSpreadViewpointPopup;
            _viewpointDeleteButton.clicked += OnDeleteViewpointClicked;
            _viewpointUpdateButton.clicked += OnUpdateViewpointClicked;
            // Clicking the preview moves the camera to the saved viewpoint; see
            // OnViewpointPreviewClicked.
            _viewpointPreview.RegisterCallback<ClickEvent>(_ => OnViewpointPreviewClicked());
            // The create tooltip appears only during a multi-step selection, the one case where
            // RefreshViewpointCreateButton disables the button.
            AddTooltip(_viewpointCreateButton,
                () => _stepSelection != null && _stepSelection.HasMultiSelection
                    ? "Select a single step" : string.Empty,
                longForm: true);
        }

        private void SetStepsActive(bool active)
        {
            // Layout passes call this repeatedly; only a real change of state subscribes or
            // unsubscribes.
            if (active == _stepsActive)
            {
                return;
            }
            _stepsActive = active;

            if (active)
            {
                // Preview colours are taken from the active UI style each time the tab opens.
                ApplyViewpointPreviewColours();
                if (_animationLifecycle != null)
                {
                    _animationLifecycle.GroupsRedrawn += RefreshStepAnimation;
                    _animationLifecycle.GroupRemoved += OnAnimationGroupRemoved;
                    _animationLifecycle.DataChanged += RefreshStepAnimation;
                }
                if (_stepSelection != null)
                {
                    _stepSelection.MultiSelectionChanged += OnStepsMultiSelectionChanged;
                    _stepSelection.SelectionCleared += OnStepsMultiSelectionCleared;
                }
                // If there is no main camera the orbit stays null and camera moves simply do not
                // update the Update button.
                if (_cameraOrbit == null && Camera.main != null)
                {
                    Camera.main.TryGetComponent(out _cameraOrbit);
                }
                if (_cameraOrbit != null)
                {
                    _cameraOrbit.OnCameraMovedEvent += OnCameraMoved;
                }
                // Fills the animation card and the viewpoint from the current stage as soon as the
                // tab opens.
                RefreshStepAnimation();
                RefreshViewpoint(StageManager.Instance.CurrentStage);
            }
            else
            {
                if (_animationLifecycle != null)
                {
                    _animationLifecycle.GroupsRedrawn -= RefreshStepAnimation;
                    _animationLifecycle.GroupRemoved -= OnAnimationGroupRemoved;
                    _animationLifecycle.DataChanged -= RefreshStepAnimation;
                }
                if (_stepSelection != null)
                {
                    _stepSelection.MultiSelectionChanged -= OnStepsMultiSelectionChanged;
                    _stepSelection.SelectionCleared -= OnStepsMultiSelectionCleared;
                }
                if (_cameraOrbit != null)
                {
                    _cameraOrbit.OnCameraMovedEvent -= OnCameraMoved;
                }

                // Opening the tab again starts from the empty state.
                SetViewpointState(ViewpointState.Empty);
                // Dropping the texture together with resetting the state keeps a closed tab from
                // holding the last preview image.
                ShowViewpointTexture(null);
                HideHelpHint(AnimationHelp);
                HideHelpHint(ViewpointHelp);
            }
        }

        private void RefreshSteps()
        {
            // Events reach this while the tab is closed too; only an open tab is refreshed.
            if (!_stepsActive)
            {
                return;
            }
            RefreshStepAnimation();
            RefreshViewpoint(StageManager.Instance.CurrentStage);
        }

        /// <summary>
        /// A change in the ribbon's step multi-selection changes both the create-group offer and
        /// whether a viewpoint may be created.
        /// </summary>
        private void OnStepsMultiSelectionChanged(List<int> indices)
        {
            RefreshStepAnimation();
            RefreshViewpointCreateButton();
        }

        private void OnStepsMultiSelectionCleared()
        {
            RefreshStepAnimation();
            RefreshViewpointCreateButton();
        }

        /// <summary>
        /// The removed group's id is not needed; the card is rebuilt from the registry.
        /// </summary>
        private void OnAnimationGroupRemoved(string uid)
        {
            RefreshStepAnimation();
        }

        private void RefreshStepAnimation()
        {
            // Called from lifecycle events that can arrive during teardown, so a missing
            // StageManager ends the refresh.
            if (StageManager.Instance == null)
            {
                return;
            }

            // A multi-step selection outranks per-step state - the panel shows the create action
            // for the run rather than a group belonging to one tile.
            if (_stepSelection != null && _stepSelection.HasMultiSelection)
            {
                // During a multi-step selection the card is hidden and only the add button shows,
                // with eligibility judged for the selected range.
                ShowStepAnimationGroup(null);
                SetShown(_stepAnimationAddButton, true);
                SetShown(_stepAnimationRemoveButton, false);
                RefreshStepAnimationEligibility();
                return;
            }

            // With a single current step, the card shows whichever group contains that step, if
            // any.
            var containing = _animationRegistry.FindGroupContainingStep(
                StageManager.Instance.CurrentStageIndex);
            ShowStepAnimationGroup(containing);

            // Add and remove are exclusive: a step already inside a group can only leave it, never
            // start another.
            SetShown(_stepAnimationAddButton, containing == null);
            SetShown(_stepAnimationRemoveButton, containing != null);
            // A step inside a group shows the group card instead of the banner.
            if (containing != null)
            {
                SetShown(_stepAnimationBanner, false);
            }
            else
            {
                RefreshStepAnimationEligibility();
            }
        }

        private void ShowStepAnimationGroup(AnimationGroup group)
        {
            // Stored so the Edit link knows which group to select; null hides the card.
            _stepAnimationShownGroup = group;
            SetShown(_stepAnimationGroup, group != null);
            if (group == null)
            {
                return;
            }
            _stepAnimationGroupType.text = AnimationGroupColorResolver.DisplayTypeToLabel(group.DisplayType);
            // Step indices are 0-based internally and shown 1-based: a group from index 2 to 4
            // reads "Step 3 to 5".
            _stepAnimationGroupSteps.text = $"Step {group.StartStepIndex + 1} to {group.EndStepIndex + 1}";
            SetAnimationTypeIcon(_stepAnimationGroupIcon, group);
        }

        private void RefreshStepAnimationEligibility()
        {
            // Existing groups are passed so the eligibility check can reject ranges that overlap
            // them; null data is passed through as null.
            var allGroups = DataManager.Instance != null
                ? DataManager.Instance.JigData?.JigStageData?.AnimationGroups : null;
            if (_stepSelection != null && _stepSelection.HasMultiSelection)
            {
                // A multi-selection is judged by its count and its lowest and highest indices, so
                // a selection of steps 2, 3 and 5 is judged by 3, 2 and 5.
                _lastEligibility = AnimationGroupCreationEligibility.EvaluateMultiSelection(
                    _stepSelection.MultiSelectedIndices.Count,
                    _stepSelection.SelectionMin,
                    _stepSelection.SelectionMax,
                    StageManager.Instance.StageCount,
                    allGroups);
            }
            else
            {
                _lastEligibility = AnimationGroupCreationEligibility.Evaluate(
                    StageManager.Instance.CurrentStageIndex,
                    StageManager.Instance.StageCount,
                    allGroups);
            }
            // The add button follows the evaluation, and its tooltip reads the same cached result.
            _stepAnimationAddButton.SetEnabled(_lastEligibility.CanCreate);

            // Every state but plain eligibility explains itself in the banner.
            var showBanner = _lastEligibility.Reason != AnimationGroupCreationEligibility.EligibilityReason.Eligible;
            SetShown(_stepAnimationBanner, showBanner);
            if (showBanner)
            {
                _stepAnimationBannerText.text = GetStepAnimationMessage(_lastEligibility.Reason);
            }
        }

        // A multi-step selection names the bounds of the selected run.
        private string GetStepAnimationMessage(AnimationGroupCreationEligibility.EligibilityReason reason)
        {
            if (reason == AnimationGroupCreationEligibility.EligibilityReason.MultiSelectionEligible)
            {
                // Selection bounds are 0-based, so a run from index 1 to 3 reads "from step 2 to
                // step 4"; a missing selection object falls back to index 0.
                var firstStep = (_stepSelection?.SelectionMin ?? 0) + 1;
                var lastStep = (_stepSelection?.SelectionMax ?? 0) + 1;
                return $"Click + to create animation from step {firstStep} to step {lastStep}";
            }
            // Every reason other than multi-selection uses the shared notification text.
            return AnimationGroupCreationEligibility.GetNotificationMessage(reason);
        }

        public void AddAnimationGroup()
        {
            // AddAnimationGroup is public, so it re-checks its dependencies itself.
            if (StageManager.Instance == null || DataManager.Instance == null)
            {
                return;
            }

            // Eligibility is re-evaluated here rather than trusting the cached result, since the
            // steps may have changed since the last refresh.
            RefreshStepAnimationEligibility();
            if (!_lastEligibility.CanCreate)
            {
                return;
            }

            // A multi-step selection is the explicit range; otherwise a single step gets a
            // two-step group starting at it, clamped to the last step.
            int startIdx, endIdx;
            if (_stepSelection != null && _stepSelection.HasMultiSelection)
            {
                startIdx = _stepSelection.SelectionMin;
                endIdx = _stepSelection.SelectionMax;
                // A run whose bounds are equal cannot form a group, so nothing is created.
                if (startIdx >= endIdx)
                {
                    return;
                }
            }
            else
            {
                startIdx = StageManager.Instance.CurrentStageIndex;
                // Index 2 of 6 steps gives the range 2 to 3; on the last step the clamp makes
                // start and end equal.
                endIdx = Mathf.Min(startIdx + 1, StageManager.Instance.StageCount - 1);
            }

            // A new group is a playthrough with that type's default repeat count, navigated as one
            // step, under a fresh GUID.
            var group = new AnimationGroup
            {
                GroupId = Guid.NewGuid().ToString(),
                DisplayType = AnimationTypePlaythrough,
                StartStepIndex = startIdx,
                EndStepIndex = endIdx,
                RepeatCount = AnimationGroup.DefaultRepeatCount(AnimationTypePlaythrough),
                NavigateAsOneStep = true
            };
            var stageData = DataManager.Instance.JigData?.JigStageData;
            // With no groups list in the stage data, nothing is created and no history is pushed.
            if (stageData?.AnimationGroups == null)
            {
                return;
            }

            stageData.AnimationGroups.Add(group);
            // Autoplay is forced on the transitions inside the new group before history is pushed,
            // so the saved state holds both changes together.
            TransitionData.EnforceAutoplayForGroup(stageData.TransitionOverrides, group);
            HistoryManager.Instance.PushStateToHistory();
            // The ribbon redraws its transition handles, then the lifecycle event updates group
            // views.
            JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController
                .NotifyTransitionDataChanged();
            _animationLifecycle?.NotifyAdded(group.GroupId);
            // Selecting the new group fires OnAnimationGroupSelected, which moves the panel to the
            // Animation tab for editing.
            _animationSelection?.Select(group);
        }

        private void OnRemoveAnimationGroupClicked()
        {
            if (StageManager.Instance == null || DataManager.Instance == null)
            {
                return;
            }

            var current = StageManager.Instance.CurrentStageIndex;
            // Removal acts on the group containing the current step, the same group the card
            // shows.
            var group = _animationRegistry.FindGroupContainingStep(current);
            var stageData = DataManager.Instance.JigData?.JigStageData;
            if (group == null || stageData?.AnimationGroups == null)
            {
                return;
            }

            RemoveAnimationGroup(group, stageData);
            // The card is rebuilt straight away so the add button returns for the step.
            RefreshStepAnimation();
        }

        private void RefreshViewpoint(StageData stage)
        {
            // A stage with an active viewpoint shows the Editing state and its cached texture; a
            // null stage or one without a viewpoint shows the Create button.
            if (stage != null && stage.IsViewpointActive())
            {
                SetViewpointState(ViewpointState.Editing);
                ShowViewpointTexture(JigSingleton<ViewpointManager>.Instance.GetViewpointTexture(stage));
            }
            else
            {
                SetViewpointState(ViewpointState.Empty);
            }
        }

        private void SetViewpointState(ViewpointState state)
        {
            _viewpointState = state;

            // The state swaps what the panel shows, so a leftover hint would dangle without it.
            HideHelpHint(ViewpointHelp);
            _viewpointSuccessTimeout?.Pause();
            _viewpointSuccessTimeout = null;

            // Success counts as editing: the preview and its tools stay visible while the button
            // shows success.
            var editing = state != ViewpointState.Empty;
            SetShown(_viewpointCreateButton, !editing);
            SetShown(_viewpointSpreadButton, editing);
            SetShown(_viewpointDeleteButton, editing);
            SetShown(_viewpointContent, editing);

            var success = state == ViewpointState.Success;
            _viewpointUpdateButton.Type = success ? JigButton.ButtonType.Success : JigButton.ButtonType.Primary;
            if (success)
            {
                // The scheduled return calls back into this method with Editing, which clears the
                // timeout again.
                _viewpointSuccessTimeout = schedule
                    .Execute(() => SetViewpointState(ViewpointState.Editing))
                    .StartingIn(VIEWPOINT_SUCCESS_MS);
            }

            RefreshViewpointUpdateButton();
            RefreshViewpointCreateButton();
        }

        // Update is only offered while the camera is away from the saved viewpoint.
        private void RefreshViewpointUpdateButton()
        {
            // In Success the button stays enabled even though the camera is at the viewpoint just
            // saved, so the success style is not greyed out.
            _viewpointUpdateButton.SetEnabled(
                _viewpointState == ViewpointState.Success
                    || !IsCameraAtViewpoint());
        }

        private void RefreshViewpointCreateButton()
        {
            // Only one step at a time can get a new viewpoint, so a multi-step selection disables
            // creation.
            _viewpointCreateButton.SetEnabled(_stepSelection == null || !_stepSelection.HasMultiSelection);
        }

        private static bool IsCameraAtViewpoint()
        {
            // Each manager may be absent during teardown, in which case the camera is treated as
            // not at the viewpoint.
            var stage = StageManager.Instance != null ? StageManager.Instance.CurrentStage : null;
            return ViewpointManager.Instance != null && stage != null
                && ViewpointManager.Instance.IsCurrentCameraSameAsViewpoint(stage);
        }

        private void OnCameraMoved(Vector3 position)
        {
            // Only the Update button depends on the camera's position, so the position argument
            // goes unused.
            RefreshViewpointUpdateButton();
        }

        private void OnCreateViewpointClicked()
        {
            ViewpointManager.Instance.CreateViewpoint();
            HistoryManager.Instance.PushStateToHistory();
            // The Editing state is set before capture so the preview area is visible when the new
            // texture arrives.
            SetViewpointState(ViewpointState.Editing);
            CaptureViewpointPreview();
        }

        private void OnUpdateViewpointClicked()
        {
            // Update replaces the viewpoint, deleting and then creating it from the current
            // camera, before pushing history.
            ViewpointManager.Instance.DeleteViewpoint();
            ViewpointManager.Instance.CreateViewpoint();
            HistoryManager.Instance.PushStateToHistory();
            CaptureViewpointPreview();
            // Success is set after the capture, so the two-second success window starts once the
            // new preview is shown.
            SetViewpointState(ViewpointState.Success);
        }

        private void OnDeleteViewpointClicked()
        {
            ViewpointManager.Instance.DeleteViewpoint();
            HistoryManager.Instance.PushStateToHistory();
            // History is pushed after the delete, so the removal can be undone.
            SetViewpointState(ViewpointState.Empty);
        }

        private void CaptureViewpointPreview()
        {
            // The size call always succeeds, falling back to defaults, so its result is not
            // checked.
            TryGetViewpointPreviewSize(out var width, out var height);
            ShowViewpointTexture(ViewpointManager.Instance.CreateViewpointTexture(
                StageManager.Instance.CurrentStage, width, height));
        }

        private void ShowSpreadViewpointPopup()
        {
            var viewpointManager = ViewpointManager.Instance;
            // Each option's callback is a ViewpointManager method; ShowApplyToPopup invokes the
            // chosen one only when Apply is pressed.
            ShowApplyToPopup("Apply changes to selected steps",
                "Which steps would you like to apply these changes to?", new List<PopupDropdownOption>
                {
                    new PopupDropdownOption("All steps", viewpointManager.SetViewpointForAll),
                    new PopupDropdownOption("All following steps", viewpointManager.SetViewpointForAllFollowing),
                    new PopupDropdownOption("All previous steps", viewpointManager.SetViewpointForAllPrevious),
                    new PopupDropdownOption("Only this step", viewpointManager.SetViewpointForCurrent),
                    new PopupDropdownOption("The next step", viewpointManager.SetViewpointForNextOnly),
                    new PopupDropdownOption("The previous step", viewpointManager.SetViewpointForPreviousOnly)
                });
        }

        private void OnViewpointPreviewClicked()
        {
            var stage = StageManager.Instance.CurrentStage;
            // The preview only acts when the current stage has a viewpoint.
            if (!stage.IsViewpointActive())
            {
                return;
            }
            // The camera moves to the viewpoint and the callback returns a fresh capture; a
            // texture arriving after the tab has closed is dropped.
            JigSingleton<ViewpointManager>.Instance.MoveToViewpointAndCapture(stage, 2f, true,
                texture =>
                {
                    if (_stepsActive)
                    {
                        ShowViewpointTexture(texture);
                    }
                });
        }

        private void ApplyViewpointPreviewColours()
        {
            var color = JigUIStyle.Active.GetColor(QuanoRen.UI.StyleColor.Color1);
            _viewpointPreviewEye.style.unityBackgroundImageTintColor = color;
            _viewpointPreviewLabel.style.color = color;
            // The tint uses the same theme colour as the eye icon and label, at
            // VIEWPOINT_TINT_ALPHA opacity.
            _viewpointPreviewTint.style.backgroundColor = color.DuplicateWithAlpha(VIEWPOINT_TINT_ALPHA);
        }

        private void ShowViewpointTexture(Texture2D texture)
        {
            // A null texture clears the background to none and drops the image class, so the
            // preview falls back to its empty styling.
            _viewpointPreview.style.backgroundImage = texture != null
                ? new StyleBackground(texture) : new StyleBackground(StyleKeyword.None);
            _viewpointPreview.EnableInClassList(USS_PREVIEW_IMAGE, texture != null);
        }

        public void RefreshViewpointPreview(Texture2D texture)
        {
            // Textures pushed from outside are ignored while the tab is closed or in the Empty
            // state, so they cannot bring back a cleared preview.
            if (_stepsActive && _viewpointState != ViewpointState.Empty)
            {
                ShowViewpointTexture(texture);
            }
        }

        // The preview is rendered at the panel's size in screen pixels rather than at the
        // viewport's full resolution.
        public bool TryGetViewpointPreviewSize(out int width, out int height)
        {
            // Panel units are scaled to screen pixels by Screen.width over the root's layout
            // width: a 268-unit preview in a 1280-unit root on a 2560-pixel screen gives 536 by
            // 400 pixels. The method always returns true.
            var panelWidth = _viewpointPreview.layout.width;
            var panelHeight = _viewpointPreview.layout.height;
            // Before layout the size reads NaN or zero, so the default 268 by 200 is used.
            if (float.IsNaN(panelWidth) || panelWidth <= 0f || float.IsNaN(panelHeight) || panelHeight <= 0f)
            {
                panelWidth = PREVIEW_DEFAULT_WIDTH;
                panelHeight = PREVIEW_DEFAULT_HEIGHT;
            }

            var visualTree = panel?.visualTree;
            // With no panel, or a root not laid out yet, the factor is 1 and panel units are used
            // as pixels.
            var screenPerPanel = visualTree != null && visualTree.layout.width > 0f
                ? Screen.width / visualTree.layout.width
                : 1f;
            width = Mathf.RoundToInt(panelWidth * screenPerPanel);
            height = Mathf.RoundToInt(panelHeight * screenPerPanel);
            return true;
        }

        public void OnExitingWorkspace()
        {
            // Clears the ViewpointManager's cache when leaving the workspace.
            JigSingleton<ViewpointManager>.Instance.ClearCache();
        }

        #endregion

        #region Material

        /// <summary>
        /// Collapse class on the Advanced section; the chevron toggles it and
        /// SetMaterialAdvancedShown re-applies the stored state.
        /// </summary>
        private const string USS_SECTION_COLLAPSED = "advanced-tools__section--collapsed";

        private Label _materialName;
        private JigIconButton _materialHelpButton;
        private JigIconButton _materialResetButton;
        private JigIconButton _materialReplicateButton;
        private JigIconButton _materialLibraryButton;
        private VisualElement _materialWarning;
        private VisualElement _materialRows;
        private VisualElement _materialAdvancedSection;
        private JigIconButton _materialAdvancedHelpButton;
        private JigIconButton _materialAdvancedChevron;
        private VisualElement _materialAdvancedRows;

        /// <summary>
        /// Rows the panel created, kept so ClearMaterialRows can call Cleanup on each before the
        /// containers are emptied.
        /// </summary>
        private readonly List<MaterialPropertyRow> _materialPropertyRows = new List<MaterialPropertyRow>();

        // The ribbon tool bar's colour picker; null until the tool bar exists.
        internal static ColorPickerController ToolbarColorPicker
            => JigSingleton<UIController>.Instance != null
                && JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController != null
                    ? JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController
                        .ColorPickerController : null;

        /// <summary>
        /// Row templates passed in by the constructor; CreateMaterialRow picks one per control
        /// type.
        /// </summary>
        private readonly MaterialRowTemplates _materialRowTemplates;

        /// <summary>
        /// _materialActive guards SetMaterialActive; _materialHasAdvanced is set while rows are
        /// built and read by the layout pass; _materialAdvancedCollapsed persists across rebuilds.
        /// </summary>
        private bool _materialActive;
        private bool _materialHasAdvanced;
        private bool _materialAdvancedCollapsed;

        private void QueryMaterial()
        {
            _materialName = Require<Label>("MaterialName");
            _materialHelpButton = Require<JigIconButton>("MaterialHelpButton");
            _materialResetButton = Require<JigIconButton>("MaterialResetButton");
            _materialReplicateButton = Require<JigIconButton>("MaterialReplicateButton");
            _materialLibraryButton = Require<JigIconButton>("MaterialLibraryButton");
            _materialWarning = Require<VisualElement>("MaterialWarning");
            _materialRows = Require<VisualElement>("MaterialRows");
            _materialAdvancedSection = RequireSection("MaterialAdvancedSection");
            _materialAdvancedHelpButton = Require<JigIconButton>("MaterialAdvancedHelpButton");
            _materialAdvancedChevron = Require<JigIconButton>("MaterialAdvancedChevron");
            _materialAdvancedRows = Require<VisualElement>("MaterialAdvancedRows");
        }

        private void RegisterMaterial()
        {
            // With toggle on, a second click on the help button closes the popover it opened.
            _materialHelpButton.clicked += () => ShowHelpHint(MaterialPanelHelp, _materialHelpButton, toggle: true);
            _materialResetButton.clicked += OnResetMaterialClicked;
            _materialReplicateButton.clicked += ShowMaterialReplicatePopup;
            _materialLibraryButton.clicked += OnMaterialLibraryClicked;

            _materialAdvancedHelpButton.clicked += () =>
                ShowHelpHint(AdvancedMaterialPanelHelp, _materialAdvancedHelpButton, toggle: true);
            _materialAdvancedChevron.clicked += () =>
            {
                // The collapsed state lives in a field, so rebuilt rows and later
                // SetMaterialAdvancedShown calls keep the user's choice.
                _materialAdvancedCollapsed = !_materialAdvancedCollapsed;
                _materialAdvancedSection.EnableInClassList(USS_SECTION_COLLAPSED, _materialAdvancedCollapsed);
                // Help stays next to the header it explains, so collapsing discards the hint.
                HideHelpHint(AdvancedMaterialPanelHelp);
                // The section's height changes, so ContentMoved is raised as it is for a scroll.
                OwnedUI.ContentMoved();
            };

            AddTooltip(_materialResetButton, () => "Reset material");
            AddTooltip(_materialReplicateButton, () => "Replicate");
            AddTooltip(_materialLibraryButton, () => "Material library");
        }

        private void SetMaterialActive(bool active)
        {
            // Guard for the repeated calls from each layout pass; listeners are added once per
            // activation.
            if (active == _materialActive)
            {
                return;
            }
            _materialActive = active;

            if (active)
            {
                // All four events rebuild the rows, since each can change which element or
                // material is selected.
                EventManager.StartListening(Events.SelectionChanged, OnMaterialSelectionChanged);
                EventManager.StartListening(Events.ElementUnSelected, OnMaterialSelectionChanged);
                EventManager.StartListening(Events.ModelLoaded, OnMaterialSelectionChanged);
                EventManager.StartListening(Events.StageChanged, OnMaterialSelectionChanged);
                if (ToolbarColorPicker)
                {
                    // A material picked in the tool bar's colour picker rebuilds the rows so they
                    // show the new material's properties.
                    ToolbarColorPicker.OnNewMaterialSet += RefreshMaterialProperties;
                }
                RefreshMaterialProperties();
                // Unlike the help button, this call does not force the hint, so the replicate hint
                // opens each time the tab opens only while it has not been marked seen.
                ShowHelpHint(MaterialReplicate, _materialReplicateButton, toggle: true, ignoreAlreadySeen: false);
            }
            else
            {
                EventManager.StopListening(Events.SelectionChanged, OnMaterialSelectionChanged);
                EventManager.StopListening(Events.ElementUnSelected, OnMaterialSelectionChanged);
                EventManager.StopListening(Events.ModelLoaded, OnMaterialSelectionChanged);
                EventManager.StopListening(Events.StageChanged, OnMaterialSelectionChanged);
                if (ToolbarColorPicker)
                {
                    ToolbarColorPicker.OnNewMaterialSet -= RefreshMaterialProperties;
                }

                // Closing the tab cleans up every row and hides the Advanced section, so the next
                // opening builds from scratch.
                ClearMaterialRows();
                SetMaterialAdvancedShown(false);
                HideHelpHint(MaterialPanelHelp);
                HideHelpHint(MaterialReplicate);
                HideHelpHint(AdvancedMaterialPanelHelp);
            }
        }

        // The material properties are shown for the current selection, so a change while the tab
        // is closed has nothing to refresh and the rows are rebuilt the next time it opens.
        private void OnMaterialSelectionChanged(object arg0, object arg1)
        {
            // Any of the four listened events leads here, and RefreshMaterialProperties returns at
            // once while the tab is closed.
            RefreshMaterialProperties();
        }

        public void RefreshMaterialProperties()
        {
            // External callers such as the tool bar's colour picker reach this while the tab is
            // closed, so it does nothing then.
            if (!_materialActive)
            {
                return;
            }

            // Rows are always rebuilt, never patched, so row objects never outlive the selection
            // they were built for.
            ClearMaterialRows();
            // Replication copies to other steps, so it needs at least two steps.
            _materialReplicateButton.SetEnabled(StageManager.Instance != null
                                                && StageManager.Instance.StageCount > 1);

            _materialName.text = string.Empty;
            SetShown(_materialName, false);
            SetShown(_materialWarning, false);

            if (SelectionManager.Instance == null
                || SelectionManager.Instance.SelectedJigElements.IsNullOrEmpty())
            {
                return;
            }

            // Only applicable elements that carry a RenderedElement component take part; if none
            // does, the section stays empty.
            var elements = SelectionManager.Instance.GetApplicableElementsInSelection(true, false, false)
                .Select(e => e.GetComponent<RenderedElement>())
                .Where(r => r != null)
                .ToList();
            if (elements.IsNullOrEmpty())
            {
                return;
            }

            // When materials differ, the warning replaces the material name and only the shared
            // _Color rows survive GetCommonControls.
            var controls = GetCommonControls(elements, out var hasMultipleMaterials);
            if (hasMultipleMaterials)
            {
                SetShown(_materialWarning, true);
            }
            else
            {
                // With one shared material its display name is taken from the first element's
                // material id, and shown only when MaterialManager knows that id.
                var current = MaterialManager.Instance.GetMaterialItem(elements[0].CurrentMaterialID);
                if (current != null)
                {
                    _materialName.text = current.DisplayName;
                    SetShown(_materialName, true);
                }
            }

            // Every control gets every element, so an edit in one row applies to all of the
            // selection.
            foreach (var control in controls)
            {
                foreach (var element in elements)
                {
                    control.AddJigElementToControl(element);
                }
            }

            BuildMaterialRows(controls);
        }

        // Rows are kept in shader property order; Header(Divider) adds a separator, and
        // Header(Advanced settings) moves that property and everything after it into the
        // Advanced section.
        private void BuildMaterialRows(List<MaterialPropertyControl> controls)
        {
            // Rows start in the main container and move to the Advanced container at the first
            // Advanced settings header, staying there for the rest of the loop.
            var target = _materialRows;
            _materialHasAdvanced = false;

            foreach (var control in controls)
            {
                var attributes = control.MaterialProperty.Attributes;

                // A Hidden header ends the loop, so that property and all that follow it get no
                // rows.
                if (attributes.Contains("Header(Hidden)"))
                {
                    break;
                }

                if (attributes.Contains("Header(Advanced settings)"))
                {
                    // A second Advanced header is logged but still processed; it changes nothing
                    // since rows already go to the Advanced container.
                    if (_materialHasAdvanced)
                    {
                        Debug.LogError("AdvancedToolsPanel: the shader has more than one Advanced settings header.");
                    }
                    _materialHasAdvanced = true;
                    target = _materialAdvancedRows;
                }

                // The divider goes into the current target before this property's row, so it
                // separates it from the rows above.
                if (attributes.Contains("Header(Divider)"))
                {
                    var divider = new VisualElement();
                    divider.AddToClassList("jig-panel__separator");
                    divider.AddToClassList("advanced-tools__material-divider");
                    target.Add(divider);
                }

                var row = CreateMaterialRow(control);
                // Control types without a row kind give null and are skipped, leaving no row.
                if (row == null)
                {
                    continue;
                }
                AddMaterialRow(target, row);

                // _Color gets a transparency slider beneath it, on the same backing.
                if (control.MaterialProperty.Name == "_Color"
                    && control is MaterialPropertyControlColor colorControl
                    && colorControl.AttachedControl is MaterialPropertyControlFloat floatControl)
                {
                    // The extra transparency row reads the colour control's attached float
                    // control, so alpha is edited separately from the colour picker.
                    AddMaterialRow(target,
                        new MaterialSliderRow(_materialRowTemplates.SliderRow, TRANSPARENCY_LABEL, floatControl,
                            true));
                }
            }

            // The Advanced section is shown only if a header sent rows into it during this build.
            SetMaterialAdvancedShown(_materialHasAdvanced);
        }

        private MaterialPropertyRow CreateMaterialRow(MaterialPropertyControl control)
        {
            var description = control.MaterialProperty.Description;
            // Types are tested in order colour, range, float, texture; the first match picks the
            // row kind.
            if (control is MaterialPropertyControlColor color)
            {
                return new MaterialColorRow(_materialRowTemplates.ColorRow, description, color);
            }
            if (control is MaterialPropertyControlRange range)
            {
                return new MaterialSliderRow(_materialRowTemplates.SliderRow, description, range);
            }
            if (control is MaterialPropertyControlFloat floatControl)
            {
                // Plain floats get a slider row too; the final flag differs from the one the
                // transparency row passes.
                return new MaterialSliderRow(_materialRowTemplates.SliderRow, description, floatControl, false);
            }
            if (control is MaterialPropertyControlTexture texture)
            {
                return new MaterialTextureRow(_materialRowTemplates.TextureRow, description, texture);
            }
            return null;
        }

        private void AddMaterialRow(VisualElement parent, MaterialPropertyRow row)
        {
            parent.Add(row);
            // Each row is tracked as well as parented, so ClearMaterialRows can clean it up.
            _materialPropertyRows.Add(row);
        }

        private void ClearMaterialRows()
        {
            foreach (var row in _materialPropertyRows)
            {
                // Cleanup runs before the containers are cleared, giving each row the chance to
                // release what it holds.
                row.Cleanup();
            }
            _materialPropertyRows.Clear();
            _materialRows.Clear();
            _materialAdvancedRows.Clear();
        }

        private void SetMaterialAdvancedShown(bool shown)
        {
            SetShown(_materialAdvancedSection, shown);
            // The stored collapse state is re-applied whenever the section's visibility changes,
            // then the first-section marker is recomputed.
            _materialAdvancedSection.EnableInClassList(USS_SECTION_COLLAPSED, _materialAdvancedCollapsed);
            MarkFirstSection();
        }

        // Intersection of the controls every selected element shares by name, each marked
        // mismatched where its value differs from the first element's.
        private static List<MaterialPropertyControl> GetCommonControls(List<RenderedElement> elements,
            out bool hasMultipleMaterials)
        {
            // Example: A and B use material M with _Color and _Metal, C uses N with _Color and
            // _Glow, giving just _Color with hasMultipleMaterials true; mismatch flags are set on
            // every control whose name the reference also has.
            hasMultipleMaterials = false;

            var reference = elements[0];
            // Starts with the reference material and turns true at the first element whose
            // material disallows custom textures; that element drops its textures, so the
            // intersection drops them for the whole selection.
            var disallowsCustomTextures = !reference.Renderer.material.AllowsCustomTextures();
            var referenceControls = reference.GetPropertyControls();
            var referenceByName = referenceControls.ToDictionary(p => p.MaterialProperty.Name, p => p);
            // Begins as all the reference's names and only shrinks as each element's names are
            // intersected in.
            var commonNames = new HashSet<string>(referenceByName.Keys);

            foreach (var element in elements)
            {
                if (!disallowsCustomTextures)
                {
                    disallowsCustomTextures = !element.Renderer.material.AllowsCustomTextures();
                }

                var sameMaterial = element.CurrentMaterialID == reference.CurrentMaterialID;
                hasMultipleMaterials |= !sameMaterial;

                var elementNames = new HashSet<string>();
                // The reference is in the loop too but reuses its own control list, so comparing
                // it with itself marks nothing.
                var controls = ReferenceEquals(element, reference) ? referenceControls : element.GetPropertyControls();
                foreach (var control in controls)
                {
                    var name = control.MaterialProperty.Name;

                    // Only properties of a shared material count, and _Color always does; textures
                    // drop out where a material does not allow custom textures.
                    if (sameMaterial || name == "_Color")
                    {
                        if (!disallowsCustomTextures || control.MaterialProperty.Type != ShaderPropertyType.Texture)
                        {
                            elementNames.Add(name);
                        }
                    }

                    // Mismatch is marked by name even for properties the intersection later drops.
                    if (referenceByName.TryGetValue(name, out var referenceControl))
                    {
                        MarkIfMismatched(control, referenceControl);
                    }
                }

                commonNames.IntersectWith(elementNames);
            }

            // The reference's control instances are returned in the reference's order, and
            // BuildMaterialRows gives them every element.
            return referenceByName.Values.Where(p => commonNames.Contains(p.MaterialProperty.Name)).ToList();
        }

        private static void MarkIfMismatched(MaterialPropertyControl control, MaterialPropertyControl reference)
        {
            // Both sides are marked, so the reference control that becomes the row shows mixed
            // whenever any element differs.
            if (!control.Equals(reference))
            {
                reference.IsMismatched = true;
                control.IsMismatched = true;
            }

            // Colours carry the transparency backing separately, so check it on both pickers.
            if (reference is MaterialPropertyControlColor && control is MaterialPropertyControlColor
                && reference.AttachedControl != null && control.AttachedControl != null
                && !reference.AttachedControl.Equals(control.AttachedControl))
            {
                reference.AttachedControl.IsMismatched = true;
                control.AttachedControl.IsMismatched = true;
            }
        }

        private void OnResetMaterialClicked()
        {
            // Each applicable element has its current material set again through SetMaterial with
            // a null second argument, and the rows are then rebuilt from the result.
            foreach (var element in SelectionManager.Instance.GetApplicableElementsInSelection(true, false, true))
            {
                if (element is RenderedElement renderedElement)
                {
                    renderedElement.SetMaterial(element.CurrentMaterialID, null, true, false, true);
                }
            }

            RefreshMaterialProperties();

            // The tool bar's texture panel is refreshed only when it exists and is active, so a
            // closed panel is left as it is.
            var texturePanel = ToolbarColorPicker != null ? ToolbarColorPicker.TexturePanelController : null;
            if (texturePanel != null && texturePanel.isActiveAndEnabled)
            {
                texturePanel.SetUIForSelection();
            }

            JigAnalytics.LogMaterialReset();
        }

        // Opens the tool bar's colour picker on the Materials tab, scrolled to the selected
        // element's current material.
        private void OnMaterialLibraryClicked()
        {
            // The tool bar is reached without null checks here, unlike the ToolbarColorPicker
            // property.
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ToggleColourPicker();

            var picker = ToolbarColorPicker;
            // If the picker is missing, the library button only toggles the tool bar's colour
            // picker.
            if (!picker)
            {
                return;
            }
            picker.MaterialSwitchButton.Select();
            picker.OnMaterialButtonClicked();

            // The scroll target is found from the first selected element's current material id.
            var scrollTo = picker.GetMaterialScrollValuePos(SelectionManager.Instance.SelectedElement.JigElement().CurrentMaterialID);
            JigUtilities.ScrollToNormalizedValue(picker.MaterialTabScrollRect, scrollTo);
        }

        private void ShowMaterialReplicatePopup()
        {
            // The chosen option assigns these captured locals, and the final callback reads them,
            // so the option must run before it; ShowApplyToPopup keeps that order.
            var stages = new List<StageData>();
            var notification = string.Empty;

            ShowApplyToPopup("Apply changes to selected steps",
                             "Which steps would you like to apply these changes to?",
                             new List<PopupDropdownOption>
                             {
                                 new PopupDropdownOption("All steps", () =>
                                 {
                                     // The current step is left out because it already has the
                                     // material being replicated.
                                     stages = StageManager.Instance.AllStagesExceptCurrent;
                                     notification = "Applied to\nall steps!";
                                 }),
                                 new PopupDropdownOption("All following steps", () =>
                                 {
                                     stages = StageManager.Instance.FollowingStages;
                                     notification = "Applied to all\nfollowing steps!";
                                 }),
                                 new PopupDropdownOption("All previous steps", () =>
                                 {
                                     stages = StageManager.Instance.PreviousStages;
                                     notification = "Applied to all\nprevious steps!";
                                 }),
                                 new PopupDropdownOption("The next step", () =>
                                 {
                                     stages = new List<StageData> { StageManager.Instance.FollowingStage };
                                     notification = "Applied to\nnext step!";
                                 }),
                                 new PopupDropdownOption("The previous step", () =>
                                 {
                                     stages = new List<StageData> { StageManager.Instance.PreviousStage };
                                     notification = "Applied to\nprevious step!";
                                 })
                             },
                             () =>
                             {
                                 // Color is the property spread, to the step list chosen in the
                                 // popup.
                                 ToolManager.Instance.SpreadProperty(ToolManager.ElementProperty.Color,
                                                                     stages);
                                 // The ribbon animates the target step tiles, measured from the
                                 // current step.
                                 JigSingleton<UIController>.Instance.MainCanvasController
                                                           .StageRibbonPanelController
                                                           .DoPunchScaleOnTiles(StageManager.Instance.CurrentStageIndex, stages);
                                 JigSingleton<UIController>.Instance.MainCanvasController
                                                           .NotificationPanelController
                                                           .Push(notification);
                             });
        }

        #endregion

        #region Action

        /// <summary>
        /// The order must match the ActionType values and ToActionType: 0 step, 1 URL, 2 Jig.
        /// </summary>
        private static readonly List<string> ActionTypeOptions = new List<string>
        {
            "Go to step", "Go to URL", "Go to Jig (AVP only)"
        };

        private JigIconButton _actionHelpButton;
        private JigIconButton _actionCreateButton;
        private JigIconButton _actionDeleteButton;
        private VisualElement _actionMultiSelectBanner;
        private VisualElement _actionInheritedBanner;
        private VisualElement _actionForm;
        private JigDropdown _actionTypeDropdown;
        private VisualElement _actionStepTarget;
        private JigTextField _actionStepField;
        private VisualElement _actionUrlTarget;
        private Label _actionUrlLabel;
        private JigTextField _actionUrlField;
        private VisualElement _actionApplyToAll;
        private JigSwitch _actionApplyToAllSwitch;
        private JigButton _actionAddButton;
        private JigSpinner _actionAddSpinner;
        private JigLink _actionEditLink;
        private VisualElement _actionExisting;
        private VisualElement _actionExistingIcon;
        private Label _actionExistingName;
        private Label _actionExistingValue;

        /// <summary>
        /// _actionActive guards SetActionActive; _actionState holds the last applied state, which
        /// decides whether PENDING is an edit or a new action; _isEditingAction records that choice
        /// for analytics.
        /// </summary>
        private bool _actionActive;
        private AdvancedActionPanelController.PanelState _actionState;
        /// <summary>
        /// The single element whose action is shown, taken from the selection by InitAction;
        /// OnAddActionClicked compares against it after its await.
        /// </summary>
        private JigElement _actionTarget;
        /// <summary>
        /// The action currently summarised or edited; null in the empty and mismatched states.
        /// </summary>
        private JigActionBase _targetAction;
        private bool _isEditingAction;

        private const string USS_ACTION_GATED = "advanced-tools__summary--gated";
        /// <summary>
        /// ValidateUrlTarget requires Jig links, option 2, to start with this prefix before any URL
        /// parsing.
        /// </summary>
        private const string JIG_LINK_PREFIX = "https://link.sharedscenes.example";
        private const string ACTION_HINT_TEXT =
            "Make your Jig more interactive by adding actions.\nALT + Click to preview.";

        private void QueryAction()
        {
            _actionHelpButton = Require<JigIconButton>("ActionHelpButton");
            _actionCreateButton = Require<JigIconButton>("ActionCreateButton");
            _actionDeleteButton = Require<JigIconButton>("ActionDeleteButton");
            _actionMultiSelectBanner = Require<VisualElement>("ActionMultiSelectBanner");
            _actionInheritedBanner = Require<VisualElement>("ActionInheritedBanner");
            _actionForm = Require<VisualElement>("ActionForm");
            _actionTypeDropdown = Require<JigDropdown>("ActionTypeDropdown");
            _actionStepTarget = Require<VisualElement>("ActionStepTarget");
            _actionStepField = Require<JigTextField>("ActionStepField");
            _actionUrlTarget = Require<VisualElement>("ActionUrlTarget");
            _actionUrlLabel = Require<Label>("ActionUrlLabel");
            _actionUrlField = Require<JigTextField>("ActionUrlField");
            _actionApplyToAll = Require<VisualElement>("ActionApplyToAll");
            _actionApplyToAllSwitch = Require<JigSwitch>("ActionApplyToAllSwitch");
            _actionAddButton = Require<JigButton>("ActionAddButton");
            _actionAddSpinner = Require<JigSpinner>("ActionAddSpinner");
            _actionEditLink = Require<JigLink>("ActionEditLink");
            _actionExisting = Require<VisualElement>("ActionExisting");
            _actionExistingIcon = Require<VisualElement>("ActionExistingIcon");
            _actionExistingName = Require<Label>("ActionExistingName");
            _actionExistingValue = Require<Label>("ActionExistingValue");
        }

        private void RegisterAction()
        {
            _actionHelpButton.clicked += () =>
                ShowHelpHint(ActionHelp, _actionHelpButton, toggle: false, ignoreAlreadySeen: true, ACTION_HINT_TEXT);
            _actionCreateButton.clicked += OnCreateActionClicked;
            _actionDeleteButton.clicked += OnDeleteActionClicked;
            _actionAddButton.clicked += OnAddActionClicked;
            _actionEditLink.Text = "Edit";
            // Edit moves to PENDING, which fills the form from the current action because the
            // state before it was EXISTS or INHERITED.
            _actionEditLink.clicked += () => SetActionState(AdvancedActionPanelController.PanelState.ACTION_PENDING);
            _actionStepField.Placeholder = "Step #";
            // The validators run when OnAddActionClicked calls Validate and decide whether the add
            // goes ahead.
            _actionStepField.ValidationLogic = ValidateStepTarget;
            _actionUrlField.ValidationLogic = ValidateUrlTarget;
            _actionTypeDropdown.Placeholder = "Select action";
            // Any choice of type rebuilds the form so that only its target field shows.
            _actionTypeDropdown.OnSelectionChanged += _ => ShowActionForm();
            _actionTypeDropdown.OnFeatureGateClicked += _ => OnUpgradePlanClicked();

            // Reselecting a gated URL option never fires the dropdown's gate callback, so the
            // otherwise-frozen field is the upsell trigger.
            _actionUrlTarget.RegisterCallback<PointerDownEvent>(_ =>
            {
                if (!_actionUrlField.enabledSelf && GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
                {
                    OnUpgradePlanClicked();
                }
            }, TrickleDown.TrickleDown);

            // Step actions show their value in full, so only URL and Jig actions get a tooltip
            // with the full target.
            AddTooltip(_actionExistingValue, () => _targetAction is GoToUrlAction or GoToJigAction
                ? _targetAction.Value : string.Empty, longForm: true);

            // The spinner is shown only while a Jig link is being decoded.
            SetShown(_actionAddSpinner, false);
        }

        private void SetActionActive(bool active)
        {
            // Guard for the repeated calls from each layout pass.
            if (active == _actionActive)
            {
                return;
            }
            _actionActive = active;

            if (active)
            {
                // Selection and step changes reload the section, since actions belong to an
                // element and a step.
                EventManager.StartListening(Events.ElementSelected, OnActionSelectionChanged);
                EventManager.StartListening(Events.ElementUnSelected, OnActionSelectionChanged);
                EventManager.StartListening(Events.StageChanged, OnActionSelectionChanged);
                InitAction();
            }
            else
            {
                EventManager.StopListening(Events.ElementSelected, OnActionSelectionChanged);
                EventManager.StopListening(Events.ElementUnSelected, OnActionSelectionChanged);
                EventManager.StopListening(Events.StageChanged, OnActionSelectionChanged);
                HideHelpHint(ActionHelp);
            }
        }

        private void OnActionSelectionChanged(object arg0, object arg1)
        {
            // The help popover is closed on reload, since it is anchored in content that changes.
            InitAction();
            HideHelpHint(ActionHelp);
        }

        // Returns the action section to its empty state.
        public void ResetActionSection()
        {
            // Public reset that applies only while the section is active.
            if (_actionActive)
            {
                SetActionState(AdvancedActionPanelController.PanelState.ACTION_EMPTY);
            }
        }

        private void InitAction()
        {
            // Each option is disabled and marked as feature-gated where the tenant's subscription
            // does not allow it; with URL disallowed, option 1 is both.
            var allowedActions = AccountManager.Instance.CurrentTenant.Subscription.AllowJigActions;
            var actionTypes = new[] { allowedActions.IsGoToStepAllowed, allowedActions.IsGoToUrlAllowed, allowedActions.IsGoToJigAllowed };
            _actionTypeDropdown.SetOptions(ActionTypeOptions);
            for (var i = 0; i < actionTypes.Length; i++)
            {
                _actionTypeDropdown.SetOptionDisabled(i, !actionTypes[i]);
                _actionTypeDropdown.SetOptionFeatureGated(i, !actionTypes[i]);
            }

            SetShown(_actionMultiSelectBanner, false);
            SetShown(_actionInheritedBanner, false);
            // Fields and switch are cleared before the target is read, so nothing from the
            // previous selection remains.
            _actionStepField.ResetState();
            _actionStepField.SetValueWithoutNotify(string.Empty);
            _actionUrlField.ResetState();
            _actionUrlField.SetValueWithoutNotify(string.Empty);
            _actionApplyToAllSwitch.SetValueWithoutNotify(false);

            // The target is re-read from the selection on every reload.
            _actionTarget = SelectionManager.Instance.SelectedElement.JigElement();
            if (_actionTarget == null)
            {
                SetActionState(AdvancedActionPanelController.PanelState.ACTION_EMPTY);
                return;
            }

            // Actions are edited on one element at a time.
            if (SelectionManager.Instance.SelectionCount > 1)
            {
                // A multi-selection blocks editing and shows the multi-select banner.
                SetActionState(AdvancedActionPanelController.PanelState.ACTION_BLOCKED);
                return;
            }

            ShowTargetAction();
        }

        private void ShowTargetAction()
        {
            // An inner parent summarises its children; an ordinary element shows its own action
            // for the current step.
            if (_actionTarget.IsInnerParent())
            {
                var (allIdentical, children) = AllChildActionsIdentical(_actionTarget);
                if (!allIdentical)
                {
                    _targetAction = null;
                    SetActionState(AdvancedActionPanelController.PanelState.ACTION_MISMATCH);
                    return;
                }

                // Identical children holding a non-empty list show the first action; identical
                // children with none show the empty state.
                if (!children.IsNullOrEmpty() && children[0] != null)
                {
                    _targetAction = children[0];
                    SetActionState(AdvancedActionPanelController.PanelState.ACTION_EXISTS);
                }
                else
                {
                    _targetAction = null;
                    SetActionState(AdvancedActionPanelController.PanelState.ACTION_EMPTY);
                }
                return;
            }

            // The second value reports whether the action was inherited, which gives the read-only
            // summary with the delete button disabled.
            var (actions, isInherited) = _actionTarget.GetActionsForCurrentStage(true, false);
            if (!actions.IsNullOrEmpty())
            {
                _targetAction = actions[0];
                SetActionState(isInherited
                    ? AdvancedActionPanelController.PanelState.ACTION_INHERITED
                    : AdvancedActionPanelController.PanelState.ACTION_EXISTS);
            }
            else
            {
                _targetAction = null;
                SetActionState(AdvancedActionPanelController.PanelState.ACTION_EMPTY);
            }
        }

        // An inner parent shows its children's actions only when every child holds the same set.
        private static (bool allIdentical, List<JigActionBase> actions) AllChildActionsIdentical(JigElement target)
        {
            // No children counts as identical with no actions, so the caller shows the empty
            // state.
            var children = target.gameObject.GetComponentsInChildrenOnly<JigElement>(false, true);
            if (children == null || children.Count == 0)
            {
                return (allIdentical: true, actions: null);
            }

            var reference = children[0].GetActionsForCurrentStage(true, false).Item1;
            // Each child's list is compared item by item with the first child's using
            // SequenceEqual; null matches only null, so a child with no list differs from one with
            // a list.
            var allIdentical = children.All(e =>
            {
                var actions = e.GetActionsForCurrentStage(true, false).Item1;
                return reference == null
                    ? actions == null
                    : actions != null && actions.SequenceEqual(reference);
            });
            return (allIdentical, reference);
        }

        private void SetActionState(AdvancedActionPanelController.PanelState state)
        {
            // The previous state is kept before anything changes; PENDING uses it to tell an edit
            // from a new action.
            var previousState = _actionState;
            _isEditingAction = false;
            // The inherited banner is cleared on every change, and only ShowExistingAction turns
            // it back on.
            SetShown(_actionInheritedBanner, false);
            switch (state)
            {
                case AdvancedActionPanelController.PanelState.ACTION_BLOCKED:
                    ShowActionHeaderButtons(create: false, delete: false);
                    SetShown(_actionForm, false);
                    SetShown(_actionExisting, false);
                    SetShown(_actionMultiSelectBanner, true);
                    break;
                case AdvancedActionPanelController.PanelState.ACTION_EXISTS:
                    ShowExistingAction(mismatch: false, inherited: false);
                    break;
                case AdvancedActionPanelController.PanelState.ACTION_MISMATCH:
                    ShowExistingAction(mismatch: true, inherited: false);
                    break;
                case AdvancedActionPanelController.PanelState.ACTION_INHERITED:
                    ShowExistingAction(mismatch: false, inherited: true);
                    break;
                case AdvancedActionPanelController.PanelState.ACTION_PENDING:
                    // Entering PENDING from a shown action is an edit: the dropdown is set to the
                    // action's type and edit-start analytics are logged.
                    if (previousState is AdvancedActionPanelController.PanelState.ACTION_INHERITED
                                      or AdvancedActionPanelController.PanelState.ACTION_EXISTS)
                    {
                        if (_targetAction != null)
                        {
                            _isEditingAction = true;
                            // SelectOption fires the dropdown's change handler, which already
                            // calls ShowActionForm before the explicit call below.
                            _actionTypeDropdown.SelectOption(ToActionType(_targetAction));
                            JigAnalytics.LogActionEditedStarted(_targetAction.GetShortType(),
                                                                "OnClick",
                                                                StageManager.Instance.CurrentStageIndex + 1,
                                                                _actionTarget.SimpleName);
                        }
                    }
                    else
                    {
                        JigAnalytics.LogActionAddedStarted(StageManager.Instance.CurrentStageIndex + 1,
                                                           _actionTarget.SimpleName);
                    }
                    // State is stored before returning early, since ShowActionForm, not the shared
                    // tail, sets the visibility for PENDING.
                    _actionState = state;
                    ShowActionForm();
                    return;
                // EMPTY and any other state show only the create button.
                default:
                    ShowActionHeaderButtons(create: true, delete: false);
                    SetShown(_actionForm, false);
                    SetShown(_actionExisting, false);
                    break;
            }
            _actionState = state;
        }

        private void ShowActionHeaderButtons(bool create, bool delete)
        {
            SetShown(_actionCreateButton, create);
            SetShown(_actionDeleteButton, delete);
        }

        private void ShowExistingAction(bool mismatch, bool inherited)
        {
            ShowActionHeaderButtons(create: false, delete: true);
            // Inherited actions can be seen but not deleted here, so delete is disabled.
            _actionDeleteButton.SetEnabled(!inherited);
            SetShown(_actionInheritedBanner, inherited);
            SetShown(_actionForm, false);
            SetShown(_actionExisting, true);
            if (mismatch)
            {
                SetShown(_actionExistingIcon, false);
                SetShown(_actionExistingValue, false);
                _actionExistingName.text = "Multiple actions";
                // A mismatch summary is never marked gated, since it names no single action.
                _actionExisting.RemoveFromClassList(USS_ACTION_GATED);
            }
            else if (_targetAction != null)
            {
                SetShown(_actionExistingIcon, true);
                SetShown(_actionExistingValue, true);
                _actionExistingName.text = _targetAction.DisplayName;
                _actionExistingValue.text = _targetAction.DisplayValue;
                _actionExistingIcon.EnableInClassList("advanced-tools__summary-icon--link",
                    _targetAction is not GoToStageAction);
                // An action gated for the current tenant stays listed, marked as gated.
                _actionExisting.EnableInClassList(USS_ACTION_GATED, _targetAction.IsFeatureGatedForCurrentTenant);
            }
        }

        private void ShowActionForm()
        {
            // An inner parent that is not a single-object model adds to all its children, and the
            // button says so.
            _actionAddButton.Label = _actionTarget.IsInnerParent() && !_actionTarget.IsSingleObjectModel()
                ? "Add to all objects"
                : "Add action";
            _actionStepField.ResetState();
            // Both fields are prefilled from the current action's value; only the one for the
            // selected type is shown.
            _actionStepField.SetValueWithoutNotify(_targetAction == null ? string.Empty : _targetAction.Value);
            _actionUrlField.ResetState();
            _actionUrlField.SetValueWithoutNotify(_targetAction == null ? string.Empty : _targetAction.Value);
            _actionApplyToAllSwitch.SetValueWithoutNotify(false);

            ShowActionHeaderButtons(create: false, delete: true);
            _actionDeleteButton.SetEnabled(true);
            SetShown(_actionForm, true);
            SetShown(_actionExisting, false);

            var allowedActions = AccountManager.Instance.CurrentTenant.Subscription.AllowJigActions;
            // The dropdown index is cast to ActionType, so index -1, nothing chosen, matches no
            // case and hides both target rows.
            var actionType = (AdvancedActionPanelController.ActionType)_actionTypeDropdown.SelectedIndex;
            SetShown(_actionStepTarget, actionType == AdvancedActionPanelController.ActionType.GoToStage);
            SetShown(_actionUrlTarget, actionType is AdvancedActionPanelController.ActionType.GoToUrl or AdvancedActionPanelController.ActionType.GoToJig);
            // The apply-to-all switch shows once any type has been chosen.
            SetShown(_actionApplyToAll, _actionTypeDropdown.SelectedIndex >= 0);
            switch (actionType)
            {
                case AdvancedActionPanelController.ActionType.GoToStage:
                    // Fields for a type the subscription disallows stay visible but disabled; a
                    // pointer down on the URL target then opens the upgrade popup.
                    _actionStepField.SetEnabled(allowedActions.IsGoToStepAllowed);
                    _actionApplyToAllSwitch.SetEnabled(allowedActions.IsGoToStepAllowed);
                    break;
                case AdvancedActionPanelController.ActionType.GoToUrl:
                    _actionUrlLabel.text = "Target URL";
                    _actionUrlField.Placeholder = "Enter URL";
                    _actionUrlField.SetEnabled(allowedActions.IsGoToUrlAllowed);
                    _actionApplyToAllSwitch.SetEnabled(allowedActions.IsGoToUrlAllowed);
                    break;
                case AdvancedActionPanelController.ActionType.GoToJig:
                    _actionUrlLabel.text = "Jig link";
                    _actionUrlField.Placeholder = "Enter Jig link";
                    _actionUrlField.SetEnabled(allowedActions.IsGoToJigAllowed);
                    _actionApplyToAllSwitch.SetEnabled(allowedActions.IsGoToJigAllowed);
                    break;
            }
        }

        private static int ToActionType(JigActionBase action)
        {
            // Indices line up with ActionTypeOptions; any other action type maps to 0, Go to step.
            return action switch
            {
                GoToUrlAction => 1,
                GoToJigAction => 2,
                _ => 0
            };
        }

        private void OnCreateActionClicked()
        {
            // InitAction reloads target and state first, so PENDING is judged against the current
            // element, not a stale state.
            InitAction();
            SetActionState(AdvancedActionPanelController.PanelState.ACTION_PENDING);
        }

        private void OnDeleteActionClicked()
        {
            // The UI is emptied first, then all of the element's actions are removed, then
            // ShowTargetAction re-reads what is left, which can be an inherited action.
            SetActionState(AdvancedActionPanelController.PanelState.ACTION_EMPTY);
            AppActionManager.Instance.RemoveAllActions(_actionTarget.gameObject, false);
            HistoryManager.Instance.PushStateToHistory();
            ShowTargetAction();
        }

        private async void OnAddActionClicked()
        {
            // An async void handler, so nothing awaits it; everything after the await must cope
            // with a changed selection.
            var actionType = (AdvancedActionPanelController.ActionType)_actionTypeDropdown.SelectedIndex;
            // Nothing happens without a chosen type or when the type's field fails validation.
            if (_actionTypeDropdown.SelectedIndex < 0
                || actionType == AdvancedActionPanelController.ActionType.GoToStage && !_actionStepField.Validate().Success
                || actionType is AdvancedActionPanelController.ActionType.GoToUrl or AdvancedActionPanelController.ActionType.GoToJig && !_actionUrlField.Validate().Success)
            {
                return;
            }

            // The target and switch value are read before any await, so the action goes to the
            // element chosen when Add was clicked.
            var target = _actionTarget;
            var applyToAllSteps = _actionApplyToAllSwitch.value;
            JigActionBase action = null;
            switch (actionType)
            {
                case AdvancedActionPanelController.ActionType.GoToStage:
                    // Validation has already accepted the step, and the number is passed 1-based
                    // as typed.
                    int.TryParse(_actionStepField.Value, out int stepNumber);
                    action = GoToStageAction.Create(stepNumber, "self", 0.0f, 0.0f, false);
                    break;
                case AdvancedActionPanelController.ActionType.GoToUrl:
                    action = GoToUrlAction.Create(_actionUrlField.Value, "self", 0.0f, 0.0f, false);
                    break;
                case AdvancedActionPanelController.ActionType.GoToJig:
                {
                    // The button is disabled and the spinner shown while the link is decoded.
                    SetActionAddBusy(true);
                    var link = _actionUrlField.Value;
                    DecodeBranchLinkResult result = await LinkManager.DecodeBranchLinkAsync(
                        link, GameManager.Instance.AppName);
                    SetActionAddBusy(false);
                    // A decode error or an empty id shows a popup and flags the field, leaving the
                    // existing action untouched.
                    if (!string.IsNullOrEmpty(result.Error) || string.IsNullOrEmpty(result.JigID))
                    {
                        UIManager.Instance.ShowPopup("Oops!", "The link you used might be invalid. Please check and try again.",
                                                     PopupType.None);
                        _actionUrlField.SetError(string.Empty);
                        return;
                    }
                    action = GoToJigAction.Create(result.JigID, result.JigName, link,
                                                  "self", 0.0f, 0.0f, false);
                    break;
                }
            }

            if (action == null || target == null)
            {
                return;
            }

            // All existing actions are removed before the new one is added, so an element holds
            // one action through this panel.
            AppActionManager.Instance.RemoveAllActions(target.gameObject, false);
            AppActionManager.Instance.AddAction(action, target.gameObject, applyToAllSteps);
            // Edit-success analytics are logged only when PENDING began as an edit of an existing
            // action.
            if (_isEditingAction && _targetAction != null)
            {
                JigAnalytics.LogActionEditedSuccessful(_targetAction.GetShortType(),
                                                       "OnClick",
                                                       StageManager.Instance.CurrentStageIndex + 1,
                                                       target.SimpleName);
            }
            // The summary is refreshed only if the selection is still the element the action went
            // to; the action is added either way.
            if (target == _actionTarget)
            {
                ShowTargetAction();
                SetActionState(AdvancedActionPanelController.PanelState.ACTION_EXISTS);
            }
            // History is pushed after the add and the refresh, so the snapshot holds the new
            // action.
            HistoryManager.Instance.PushStateToHistory();
        }

        private void SetActionAddBusy(bool busy)
        {
            // Disabling Add while busy stops a second decode from starting for the same click.
            _actionAddButton.SetEnabled(!busy);
            SetShown(_actionAddSpinner, busy);
            if (busy)
            {
                _actionAddSpinner.Start();
            }
            else
            {
                _actionAddSpinner.Stop(false);
            }
        }

        private static TextFieldValidationResult ValidateStepTarget(string text)
        {
            // Non-numeric or empty input fails with no message. With 5 steps, "5" becomes index 4
            // and passes, "6" becomes 5 and fails, and "0" becomes -1 and fails.
            if (string.IsNullOrEmpty(text) || !int.TryParse(text, out var step))
            {
                return new TextFieldValidationResult(false, "");
            }
            // Steps are 1-indexed for the user, whereas internally they are 0-indexed.
            step--;
            if (step < 0 || step >= StageManager.Instance.StageCount)
            {
                return new TextFieldValidationResult(false, "Step not found");
            }
            return new TextFieldValidationResult(true, "");
        }

        private TextFieldValidationResult ValidateUrlTarget(string url)
        {
            // Empty input fails without a message, leaving the field empty.
            if (string.IsNullOrEmpty(url))
            {
                return new TextFieldValidationResult(false, "");
            }
            if (_actionTypeDropdown.SelectedIndex == 2 && !url.StartsWith(JIG_LINK_PREFIX))
            {
                return new TextFieldValidationResult(false, "Invalid Jig link. Must start with " + JIG_LINK_PREFIX);
            }
            // A link typed without a scheme is retried with https:// in front.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && !Uri.TryCreate("https://" + url, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            {
                return new TextFieldValidationResult(false, "Invalid URL. Must start with https://");
            }
            // Validation also normalises the field to the parsed absolute URI, so the stored
            // action uses that form.
            _actionUrlField.SetValueWithoutNotify(uri.AbsoluteUri);
            return new TextFieldValidationResult(true, "");
        }

        #endregion

        #region Animation panel

        /// <summary>
        /// Reads the shared selection each call, so every animation handler edits whatever group is
        /// selected at that moment.
        /// </summary>
        private AnimationGroup SelectedAnimationGroup => _animationSelection?.SelectedGroup;
        /// <summary>
        /// Null when DataManager is absent; handlers treat that as nothing to edit.
        /// </summary>
        private static JigStageData StageData => DataManager.Instance != null
            ? DataManager.Instance.JigData?.JigStageData
            : null;

        private JigTextField _animationFromField;
        private JigTextField _animationToField;
        private JigDropdown _animationTypeDropdown;
        private VisualElement _animationRepeatRow;
        private JigSwitch _animationRepeatSwitch;
        private VisualElement _animationRepeatCountRow;
        private JigTextField _animationRepeatCountField;
        private JigTextField _animationDelayField;
        private JigSwitch _animationNavigateSwitch;
        private JigIconButton _animationNavigateHelpButton;
        private JigButton _animationDeleteButton;

        private bool _animationActive;
        /// <summary>
        /// Set while LoadAnimationGroup fills the fields, so the type dropdown's change callback
        /// does not write back during loading.
        /// </summary>
        private bool _loadingAnimation;

        private const string AnimationTypePlaythrough = "playthrough";
        private const string AnimationTypeLoop = "loop";
        private const string AnimationTypeBoomerang = "boomerang";
        /// <summary>
        /// Parallel to AnimationTypeOptions: a dropdown index is also the index of its type string.
        /// </summary>
        private static readonly string[] AnimationTypes =
        {
            AnimationTypePlaythrough,
            AnimationTypeLoop,
            AnimationTypeBoomerang
        };
        private static readonly List<string> AnimationTypeOptions = new List<string>
        {
            "Playthrough", "Loop", "Boomerang"
        };

        private void QueryAnimation()
        {
            _animationFromField = Require<JigTextField>("AnimationFromField");
            _animationToField = Require<JigTextField>("AnimationToField");
            _animationTypeDropdown = Require<JigDropdown>("AnimationTypeDropdown");
            _animationRepeatRow = Require<VisualElement>("AnimationRepeatRow");
            _animationRepeatSwitch = Require<JigSwitch>("AnimationRepeatSwitch");
            _animationRepeatCountRow = Require<VisualElement>("AnimationRepeatCountRow");
            _animationRepeatCountField = Require<JigTextField>("AnimationRepeatCountField");
            _animationDelayField = Require<JigTextField>("AnimationDelayField");
            _animationNavigateSwitch = Require<JigSwitch>("AnimationNavigateSwitch");
            _animationNavigateHelpButton = Require<JigIconButton>("AnimationNavigateHelpButton");
            _animationDeleteButton = Require<JigButton>("AnimationDeleteButton");
        }

        private void RegisterAnimation()
        {
            // Each field commits when editing ends, including on submit, not on every keystroke.
            RegisterCommit(_animationFromField, OnAnimationFromEdited);
            RegisterCommit(_animationToField, OnAnimationToEdited);
            RegisterCommit(_animationRepeatCountField, OnAnimationRepeatCountEdited);
            RegisterCommit(_animationDelayField, OnAnimationDelayEdited);

            _animationDelayField.ValidateInput = TransitionData.ValidateNumericInput;
            // Only digits may be typed in the repeat count; returning '\0' drops any other
            // character.
            _animationRepeatCountField.ValidateInput = (_, _, c) => char.IsDigit(c) ? c : '\0';
            _animationDelayField.Placeholder = TIME_PLACEHOLDER;
            _animationTypeDropdown.Placeholder = "Select type";
            _animationTypeDropdown.SetOptions(AnimationTypeOptions);
            _animationTypeDropdown.OnSelectionChanged += OnAnimationTypeChanged;

            _animationRepeatSwitch.RegisterValueChangedCallback(
                evt => OnAnimationRepeatChanged(evt.newValue));
            _animationNavigateSwitch.RegisterValueChangedCallback(
                evt => OnAnimationNavigateChanged(evt.newValue));

            _animationNavigateHelpButton.clicked += () =>
                ShowHelpHint(AnimationNavigateAsOneStepHelp, _animationNavigateHelpButton);
            _animationDeleteButton.clicked += OnDeleteAnimationClicked;
            AddTooltip(_animationDeleteButton,
                () => "Only deletes the animation, not the steps inside");
        }

        private void SetAnimationActive(bool active)
        {
            // Guard for the repeated calls from each layout pass.
            if (active == _animationActive)
            {
                return;
            }
            _animationActive = active;

            if (active)
            {
                if (_animationSelection != null)
                {
                    // Selection changes, data changes and redraws each reload the form from the
                    // selected group.
                    _animationSelection.SelectionChanged += LoadAnimationGroup;
                }
                if (_animationLifecycle != null)
                {
                    _animationLifecycle.DataChanged += ReloadAnimationGroup;
                    _animationLifecycle.GroupsRedrawn += OnAnimationGroupsRedrawn;
                }
                // Loads at once so the form matches the group selected before the tab opened.
                ReloadAnimationGroup();
            }
            else
            {
                if (_animationSelection != null)
                {
                    _animationSelection.SelectionChanged -= LoadAnimationGroup;
                }
                if (_animationLifecycle != null)
                {
                    _animationLifecycle.DataChanged -= ReloadAnimationGroup;
                    _animationLifecycle.GroupsRedrawn -= OnAnimationGroupsRedrawn;
                }
                HideHelpHint(AnimationNavigateAsOneStepHelp);
            }
        }

        private void ReloadAnimationGroup()
        {
            LoadAnimationGroup(SelectedAnimationGroup);
        }

        private void OnAnimationGroupsRedrawn()
        {
            // After a redraw the selected object may be gone or replaced; with no group list the
            // selection is cleared.
            var selected = SelectedAnimationGroup;
            if (selected == null)
            {
                return;
            }
            var groups = StageData?.AnimationGroups;
            if (groups == null)
            {
                _animationSelection.Clear();
            }
            else if (groups.Contains(selected))
            {
                LoadAnimationGroup(selected);
            }
            else
            {
                // A group rebuilt as a new object keeps its GroupId, so the same id is
                // re-selected; if no group has it, the selection is cleared.
                var replacement = groups.Find(g => g?.GroupId == selected.GroupId);
                if (replacement != null)
                {
                    _animationSelection.Select(replacement);
                }
                else
                {
                    _animationSelection.Clear();
                }
            }
        }

        private void LoadAnimationGroup(AnimationGroup group)
        {
            // A null group leaves the fields as they were.
            if (group == null)
            {
                return;
            }
            // Set inside try and cleared in finally, so an exception while loading cannot leave
            // the guard stuck on.
            _loadingAnimation = true;
            try
            {
                _animationFromField.SetValueWithoutNotify((group.StartStepIndex + 1).ToString());
                _animationToField.SetValueWithoutNotify((group.EndStepIndex + 1).ToString());
                _animationTypeDropdown.SelectOption(DisplayTypeToIndex(group.DisplayType));

                // A repeat count of -1 means indefinite; the count field then shows "1", the value
                // OnAnimationRepeatChanged writes when indefinite is turned off.
                var isIndefinite = group.RepeatCount == -1;
                ShowAnimationRepeat(group.SupportsRepeat, isIndefinite);
                _animationRepeatCountField.SetValueWithoutNotify(isIndefinite ? "1" : group.RepeatCount.ToString());

                // The delay shows "Mixed" when the group's transitions differ; a group with no
                // transitions shows the default delay.
                var transitions = ResolveGroupTransitions(group);
                _animationDelayField.SetValueWithoutNotify(
                    TransitionData.IsFieldMixed(transitions, t => t.DelayBeforeNext)
                        ? MIXED_TEXT
                        : TransitionData.FormatSeconds(
                            transitions.Count > 0 ? transitions[0].DelayBeforeNext : TransitionData.Default.DelayBeforeNext));

                _animationNavigateSwitch.SetValueWithoutNotify(group.NavigateAsOneStep);
            }
            finally
            {
                _loadingAnimation = false;
            }
        }

        private void ShowAnimationRepeat(bool supportsRepeat, bool isIndefinite)
        {
            // The count row shows only for types that support repeat and only when not indefinite;
            // the switch is set to match without firing.
            SetShown(_animationRepeatRow, supportsRepeat);
            SetShown(_animationRepeatCountRow, supportsRepeat && !isIndefinite);
            _animationRepeatSwitch.SetValueWithoutNotify(isIndefinite);
        }

        // Validated against the stage count and the neighbouring groups, and the validated
        // value is written back to the field.
        private void OnAnimationFromEdited()
        {
            // Text that does not parse counts as the current start, so a garbage entry just
            // restores the field.
            var group = SelectedAnimationGroup;
            var data = StageData;
            if (group == null || data?.AnimationGroups == null)
            {
                return;
            }
            var typed = int.TryParse(_animationFromField.Value, out var value) ? value : group.StartStepIndex + 1;
            var result = AnimationGroupStepValidator.ValidateFromStep(typed, group, data.AnimationGroups,
                StageManager.Instance.StageCount);
            // The field shows the validator's display value even when invalid, so the user sees
            // what the validator settled on.
            _animationFromField.SetValueWithoutNotify(result.DisplayValue.ToString());
            if (!result.IsValid)
            {
                return;
            }
            var old = group.StartStepIndex;
            group.StartStepIndex = result.DisplayValue - 1;
            // When the start moves later, autoplay is cleared from the old start to the new one,
            // so steps that left the group no longer autoplay; with old 2 and new 4 the range is 2
            // to 4.
            if (group.StartStepIndex > old)
            {
                TransitionData.ClearAutoplayForRange(data.TransitionOverrides, old, group.StartStepIndex);
            }
            // Autoplay is then forced across the group's new range before history is pushed.
            TransitionData.EnforceAutoplayForGroup(data.TransitionOverrides, group);
            CommitAnimationEdit(transitionsChanged: true);
        }

        private void OnAnimationToEdited()
        {
            var group = SelectedAnimationGroup;
            var data = StageData;
            if (group == null || data?.AnimationGroups == null)
            {
                return;
            }
            // Same flow as the start field, mirrored: unparsable text falls back to the current
            // end.
            var typed = int.TryParse(_animationToField.Value, out var value) ? value : group.EndStepIndex + 1;
            var result = AnimationGroupStepValidator.ValidateToStep(typed, group, data.AnimationGroups,
                StageManager.Instance.StageCount);
            _animationToField.SetValueWithoutNotify(result.DisplayValue.ToString());
            if (!result.IsValid)
            {
                return;
            }
            var old = group.EndStepIndex;
            group.EndStepIndex = result.DisplayValue - 1;
            // When the end moves earlier, autoplay is cleared from the new end to the old one
            // before it is enforced on what remains.
            if (group.EndStepIndex < old)
            {
                TransitionData.ClearAutoplayForRange(data.TransitionOverrides, group.EndStepIndex, old);
            }
            TransitionData.EnforceAutoplayForGroup(data.TransitionOverrides, group);
            CommitAnimationEdit(transitionsChanged: true);
        }

        private void OnAnimationTypeChanged(int index)
        {
            var group = SelectedAnimationGroup;
            // Loading, no group, or a cleared dropdown (index -1) are all ignored.
            if (_loadingAnimation || group == null || index < 0)
            {
                return;
            }
            group.DisplayType = AnimationTypes[index];
            // A type without repeat sets the count to 0; moving back to a repeating type from 0
            // restores that type's default count.
            if (!group.SupportsRepeat)
            {
                group.RepeatCount = 0;
            }
            else if (group.RepeatCount == 0)
            {
                group.RepeatCount = AnimationGroup.DefaultRepeatCount(group.DisplayType);
            }
            // The repeat rows are redrawn before committing, since the count may have changed.
            ShowAnimationRepeat(group.SupportsRepeat, group.RepeatCount == -1);
            CommitAnimationEdit();
        }

        private void OnAnimationRepeatChanged(bool isIndefinite)
        {
            var group = SelectedAnimationGroup;
            if (group == null)
            {
                return;
            }
            // Turning indefinite off starts the count at 1 and writes it to the field.
            group.RepeatCount = isIndefinite ? -1 : 1;
            if (!isIndefinite)
            {
                _animationRepeatCountField.SetValueWithoutNotify(group.RepeatCount.ToString());
            }
            SetShown(_animationRepeatCountRow, !isIndefinite);
            CommitAnimationEdit();
        }

        private void OnAnimationRepeatCountEdited()
        {
            var group = SelectedAnimationGroup;
            if (group == null)
            {
                return;
            }
            // Text that fails to parse keeps the current count, and the result is clamped to 0 to
            // 100, so "250" becomes 100.
            var value = int.TryParse(_animationRepeatCountField.Value, out var parsed)
                ? parsed : group.RepeatCount;
            value = Mathf.Clamp(value, 0, 100);
            group.RepeatCount = value;
            _animationRepeatCountField.SetValueWithoutNotify(value.ToString());
            CommitAnimationEdit();
        }

        private void OnAnimationDelayEdited()
        {
            var group = SelectedAnimationGroup;
            var data = StageData;
            if (group == null || data?.TransitionOverrides == null)
            {
                return;
            }
            // An unparsable delay becomes 0, then is clamped and written back in the standard
            // seconds format.
            if (!TransitionData.TryParseTimeValue(_animationDelayField.Value, out var parsed))
            {
                parsed = 0f;
            }
            parsed = TransitionData.ClampDelay(parsed);
            _animationDelayField.SetValueWithoutNotify(TransitionData.FormatSeconds(parsed));
            // The delay is set for the group as a whole.
            TransitionData.SetGroupDelay(data.TransitionOverrides, group, parsed);
            CommitAnimationEdit(transitionsChanged: true);
        }

        private void OnAnimationNavigateChanged(bool isOn)
        {
            var group = SelectedAnimationGroup;
            if (group == null)
            {
                return;
            }
            // A plain flag on the group, so only history and the lifecycle notice follow.
            group.NavigateAsOneStep = isOn;
            CommitAnimationEdit();
        }

        private void OnDeleteAnimationClicked()
        {
            var group = SelectedAnimationGroup;
            var data = StageData;
            if (group == null || data?.AnimationGroups == null)
            {
                return;
            }

            // Shares RemoveAnimationGroup with the step card's remove button.
            RemoveAnimationGroup(group, data);
        }

        // The group is removed whole, and the forced autoplay of its transitions is cleared.
        private void RemoveAnimationGroup(AnimationGroup group, JigStageData stageData)
        {
            // Autoplay is cleared over the group's range before the group is removed, while its
            // bounds are still at hand.
            TransitionData.ClearAutoplayForRange(stageData.TransitionOverrides, group.StartStepIndex, group.EndStepIndex);
            stageData.AnimationGroups.Remove(group);
            HistoryManager.Instance.PushStateToHistory();
            JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController
                .NotifyTransitionDataChanged();
            // Listeners are told of the removal before the selection is cleared; clearing may
            // switch the panel back to Steps.
            _animationLifecycle?.NotifyRemoved(group.GroupId);
            _animationSelection?.Clear();
        }

        private void CommitAnimationEdit(bool transitionsChanged = false)
        {
            // Every edit is saved to history first, then the ribbon redraws only when transition
            // data changed, then group listeners are notified.
            HistoryManager.Instance.PushStateToHistory();
            if (transitionsChanged)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController
                    .NotifyTransitionDataChanged();
            }
            _animationLifecycle?.NotifyDataChanged();
        }

        private static List<TransitionData> ResolveGroupTransitions(AnimationGroup group)
        {
            var result = new List<TransitionData>();
            var data = StageData;
            if (data == null)
            {
                return result;
            }
            // One transition per pair of neighbouring steps in the group, so a group from 2 to 5
            // resolves transitions 2, 3 and 4.
            for (var i = group.StartStepIndex; i < group.EndStepIndex; i++)
            {
                result.Add(TransitionData.Resolve(data.TransitionOverrides, i));
            }
            return result;
        }

        private static int DisplayTypeToIndex(string displayType)
        {
            // An unknown display type selects index 0, Playthrough.
            var index = System.Array.IndexOf(AnimationTypes, displayType);
            return index >= 0 ? index : 0;
        }

        #endregion

        #region Transition panel

        /// <summary>
        /// Index 0 maps to the "linear" easing and index 1 to "easeOut" through
        /// MotionIndexToEasing.
        /// </summary>
        private static readonly List<string> MotionTypeOptions = new List<string> { "Linear", "Ease-Out" };

        private JigIconButton _triggerHelpButton;
        private JigIconButton _triggerReplicateButton;
        private JigSwitch _autoplaySwitch;
        private VisualElement _autoplayForcedBanner;
        private VisualElement _delayRow;
        private JigTextField _delayField;
        private JigIconButton _motionHelpButton;
        private JigIconButton _motionReplicateButton;
        private JigIconButton _motionResetButton;
        private JigDropdown _motionTypeDropdown;
        private JigTextField _durationField;

        private bool _transitionActive;
        /// <summary>
        /// Set while LoadTransitions fills the fields, so the motion dropdown's callback does not
        /// write back.
        /// </summary>
        private bool _loadingTransition;
        // -1 = nothing loaded; -2 = the transition from the last step back to the first.
        private int _currentTransitionIndex = -1;

        private void QueryTransition()
        {
            _triggerHelpButton = Require<JigIconButton>("TriggerHelpButton");
            _triggerReplicateButton = Require<JigIconButton>("TriggerReplicateButton");
            _autoplaySwitch = Require<JigSwitch>("AutoplaySwitch");
            _autoplayForcedBanner = Require<VisualElement>("AutoplayForcedBanner");
            _delayRow = Require<VisualElement>("DelayRow");
            _delayField = Require<JigTextField>("DelayField");
            _motionHelpButton = Require<JigIconButton>("MotionHelpButton");
            _motionReplicateButton = Require<JigIconButton>("MotionReplicateButton");
            _motionResetButton = Require<JigIconButton>("MotionResetButton");
            _motionTypeDropdown = Require<JigDropdown>("MotionTypeDropdown");
            _durationField = Require<JigTextField>("DurationField");
        }

        private void RegisterTransition()
        {
            _triggerHelpButton.clicked += () =>
                ShowHelpHint(TransitionTriggerHelp, _triggerHelpButton);
            _motionHelpButton.clicked += () =>
                ShowHelpHint(TransitionMotionHelp, _motionHelpButton);

            _triggerReplicateButton.clicked += OnReplicateTriggerClicked;
            _motionReplicateButton.clicked += OnReplicateMotionClicked;
            _motionResetButton.clicked += OnResetMotionClicked;

            _autoplaySwitch.RegisterValueChangedCallback(evt => OnAutoplayChanged(evt.newValue));
            _delayField.Placeholder = TIME_PLACEHOLDER;
            _durationField.Placeholder = TIME_PLACEHOLDER;
            RegisterCommit(_delayField, OnDelayEditEnded);
            RegisterCommit(_durationField, OnDurationEditEnded);
            _delayField.ValidateInput = TransitionData.ValidateNumericInput;
            _durationField.ValidateInput = TransitionData.ValidateNumericInput;
            _motionTypeDropdown.Placeholder = "Select type";
            _motionTypeDropdown.SetOptions(MotionTypeOptions);
            _motionTypeDropdown.OnSelectionChanged += OnMotionTypeChanged;

            // Replicate on Transition applies the current transition to other transitions.
            AddTooltip(_triggerReplicateButton, () => "Replicate");
            AddTooltip(_motionReplicateButton, () => "Replicate");
            AddTooltip(_motionResetButton, () => "Reset");
        }

        private void SetTransitionActive(bool active)
        {
            // Guard for the repeated calls from each layout pass.
            if (active == _transitionActive)
            {
                return;
            }
            _transitionActive = active;

            if (active)
            {
                if (_transitionSelection != null)
                {
                    // Selection and data changes reload the fields; handle redraws only check
                    // whether the selection still exists.
                    _transitionSelection.SelectionChanged += OnTransitionSelectionLoaded;
                    _transitionSelection.MultiSelectionChanged += OnTransitionMultiSelectionLoaded;
                }
                if (_transitionLifecycle != null)
                {
                    _transitionLifecycle.HandlesRedrawn += OnTransitionHandlesRedrawn;
                    _transitionLifecycle.DataChanged += LoadTransitionSelection;
                }
                LoadTransitionSelection();
            }
            else
            {
                if (_transitionSelection != null)
                {
                    _transitionSelection.SelectionChanged -= OnTransitionSelectionLoaded;
                    _transitionSelection.MultiSelectionChanged -= OnTransitionMultiSelectionLoaded;
                }
                if (_transitionLifecycle != null)
                {
                    _transitionLifecycle.HandlesRedrawn -= OnTransitionHandlesRedrawn;
                    _transitionLifecycle.DataChanged -= LoadTransitionSelection;
                }
                // Forgetting the index makes every edit handler a no-op until the tab opens again.
                _currentTransitionIndex = -1;
                HideTransitionHints();
            }
        }

        private void OnTransitionSelectionLoaded(int index)
        {
            LoadTransitionSelection();
        }

        private void OnTransitionMultiSelectionLoaded(List<int> indices)
        {
            LoadTransitionSelection();
        }

        // Clears a selection whose transition no longer exists for the current stage count.
        private void OnTransitionHandlesRedrawn()
        {
            // With 4 steps the valid forward indices are 0 to 2, so a selected 3 is cleared; the
            // wrap-around index -2 needs at least 2 steps.
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            var stageCount = StageManager.Instance.StageCount;
            if (_currentTransitionIndex == -2 && stageCount < 2
                || _currentTransitionIndex >= 0 && _currentTransitionIndex > stageCount - 2)
            {
                _transitionSelection?.Clear();
            }
        }

        private void HideTransitionHints()
        {
            HideHelpHint(TransitionTriggerHelp);
            HideHelpHint(TransitionMotionHelp);
        }

        private void LoadTransitionSelection()
        {
            if (_transitionSelection == null)
            {
                return;
            }

            // Hints are closed on every reload, since they describe the previous selection.
            HideTransitionHints();
            var indices = GetSelectedTransitionIndices();
            // An empty selection or a single index of -1 means nothing is selected, and the edit
            // handlers stay inert.
            if (indices.Count == 0 || indices[0] == -1)
            {
                _currentTransitionIndex = -1;
                return;
            }

            // The first index is the reference for replication and for the neighbour helpers.
            _currentTransitionIndex = indices[0];
            var single = indices.Count == 1;
            // Replication copies one source, so it is offered only for a single transition.
            _triggerReplicateButton.SetEnabled(single);
            _motionReplicateButton.SetEnabled(single);
            _loadingTransition = true;
            try
            {
                LoadTransitions(indices);
            }
            finally
            {
                _loadingTransition = false;
            }
        }

        // A transition inside a group is shown as autoplaying - the switch reads on, is disabled,
        // and the banner says why.
        private void LoadTransitions(List<int> indices)
        {
            // Example: with two selected transitions of which one is inside a group, anyInGroup is
            // true and allInGroup false, so the switch reads from the first transition's trigger,
            // is disabled, and the banner shows.
            var overrides = DataManager.Instance.JigData.JigStageData.TransitionOverrides;
            var transitions = new List<TransitionData>(indices.Count);
            var allInGroup = true;
            var anyInGroup = false;
            foreach (var idx in indices)
            {
                transitions.Add(TransitionData.ResolveByIndex(overrides, idx));
                var inGroup = _animationRegistry.IsTransitionInGroup(idx);
                anyInGroup |= inGroup;
                allInGroup &= inGroup;
            }

            var first = transitions[0];
            // A selection wholly inside groups always reads as autoplay, whatever the stored
            // trigger says.
            var autoplay = allInGroup || first.Trigger == "autoplay";
            _autoplaySwitch.SetValueWithoutNotify(autoplay);
            // The delay row is shown only while autoplay reads on.
            SetShown(_delayRow, autoplay);
            _autoplaySwitch.SetEnabled(!anyInGroup);
            SetShown(_autoplayForcedBanner, anyInGroup);

            var multi = transitions.Count > 1;
            // "Mixed" appears only when several transitions are selected and their values differ;
            // otherwise the first transition's value is shown.
            _delayField.SetValueWithoutNotify(multi &&
                TransitionData.IsFieldMixed(transitions, t => t.DelayBeforeNext)
                    ? MIXED_TEXT
                    : TransitionData.FormatSeconds(first.DelayBeforeNext));

            if (multi && TransitionData.IsFieldMixed(transitions, t => t.EasingType))
            {
                // Mixed easing clears the dropdown and uses the placeholder to say so.
                _motionTypeDropdown.Clear();
                _motionTypeDropdown.Placeholder = MIXED_TEXT;
            }
            else
            {
                _motionTypeDropdown.Placeholder = "Select type";
                _motionTypeDropdown.SelectOption(EasingToMotionIndex(first.EasingType));
            }

            _durationField.SetValueWithoutNotify(multi &&
                TransitionData.IsFieldMixed(transitions, t => t.TransitionDuration)
                    ? MIXED_TEXT
                    : TransitionData.FormatSeconds(first.TransitionDuration));
        }

        private void OnAutoplayChanged(bool isOn)
        {
            // With nothing loaded, switch changes are ignored.
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            // Grouped transitions are skipped, since their autoplay is enforced by the group.
            SetShown(_delayRow, isOn);
            var newTrigger = isOn ? "autoplay" : "manual";
            foreach (var idx in GetSelectedTransitionIndices())
            {
                if (_animationRegistry.IsTransitionInGroup(idx))
                {
                    continue;
                }

                var data = GetOrCreateTransitionOverride(idx);
                data.Trigger = newTrigger;
                if (!isOn)
                {
                    // Turning autoplay off also sets the delay to -1.
                    data.DelayBeforeNext = -1f;
                }
            }
            CommitTransitionEdit();
            JigAnalytics.LogAutoplaySet(isOn);
        }

        private void OnDelayEditEnded()
        {
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            // An unparsable delay reloads the fields from data instead of saving anything.
            if (!TransitionData.TryParseTimeValue(_delayField.Value, out var parsed))
            {
                LoadTransitionSelection();
                return;
            }
            // The clamped value is shown and then written to every selected transition, creating
            // overrides where none exist.
            parsed = TransitionData.ClampDelay(parsed);
            _delayField.SetValueWithoutNotify(TransitionData.FormatSeconds(parsed));
            foreach (var idx in GetSelectedTransitionIndices())
            {
                GetOrCreateTransitionOverride(idx).DelayBeforeNext = parsed;
            }
            CommitTransitionEdit();
            JigAnalytics.LogAutoplayDurationSet(parsed);
        }

        private void OnMotionTypeChanged(int index)
        {
            // Loading, nothing selected, or a cleared dropdown are ignored.
            if (_loadingTransition || _currentTransitionIndex == -1 || index < 0)
            {
                return;
            }
            var newEasing = MotionIndexToEasing(index);
            foreach (var idx in GetSelectedTransitionIndices())
            {
                GetOrCreateTransitionOverride(idx).EasingType = newEasing;
            }
            CommitTransitionEdit();
            JigAnalytics.LogTransitionModified("MotionType", newEasing);
        }

        private void OnDurationEditEnded()
        {
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            // Same flow as the delay, with its own clamp, applied to every selected transition.
            if (!TransitionData.TryParseTimeValue(_durationField.Value, out var parsed))
            {
                LoadTransitionSelection();
                return;
            }
            parsed = TransitionData.ClampDuration(parsed);
            _durationField.SetValueWithoutNotify(TransitionData.FormatSeconds(parsed));
            foreach (var idx in GetSelectedTransitionIndices())
            {
                GetOrCreateTransitionOverride(idx).TransitionDuration = parsed;
            }
            CommitTransitionEdit();
            JigAnalytics.LogTransitionModified("Duration", TransitionData.FormatSeconds(parsed));
        }

        private void OnResetMotionClicked()
        {
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            // Reset touches only existing overrides, setting easing to null and duration to -1;
            // transitions without an override are left alone.
            var overrides = DataManager.Instance.JigData.JigStageData.TransitionOverrides;
            foreach (var idx in GetSelectedTransitionIndices())
            {
                var key = TransitionData.KeyForIndex(idx);
                if (overrides != null && overrides.TryGetValue(key, out var data))
                {
                    data.EasingType = null;
                    data.TransitionDuration = -1f;
                }
            }
            // The fields are reloaded before committing so they show the values after the reset.
            LoadTransitionSelection();
            CommitTransitionEdit();
        }

        private void CommitTransitionEdit()
        {
            // History first, then lifecycle listeners, which can trigger LoadTransitionSelection.
            HistoryManager.Instance.PushStateToHistory();
            _transitionLifecycle?.NotifyDataChanged();
        }

        private void OnReplicateTriggerClicked()
        {
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            // The source is resolved when the button is clicked, so later edits do not change what
            // is copied.
            var source = ResolveCurrentTransition();
            ShowTransitionReplicatePopup(
                "Apply trigger settings to other transitions",
                "Which transitions would you like to apply these trigger settings to?",
                targets => ReplicateTriggerTo(source, targets),
                (notification, targets) =>
                {
                    // Grouped transitions are removed from the highlight list, since
                    // ReplicateTriggerTo skipped them.
                    targets.RemoveAll(index => _animationRegistry.IsTransitionInGroup(index));
                    ShowReplicateResult(notification, targets);
                });
        }

        private void OnReplicateMotionClicked()
        {
            if (_currentTransitionIndex == -1)
            {
                return;
            }
            var source = ResolveCurrentTransition();
            ShowTransitionReplicatePopup(
                "Apply motion settings to other transitions",
                "Which transitions would you like to apply these motion settings to?",
                targets => ReplicateMotionTo(source, targets),
                ShowReplicateResult);
        }

        private static void ShowReplicateResult(string notification, List<int> targets)
        {
            var ui = JigSingleton<UIController>.Instance.MainCanvasController;
            // A notification, then a punch animation on each target's handle in the ribbon.
            ui.NotificationPanelController.Push(notification);
            ui.StageRibbonPanelController.DoPunchScaleOnHandles(targets);
        }

        private void ShowTransitionReplicatePopup(string title, string info,
            Action<List<int>> apply, Action<string, List<int>> onApplied)
        {
            // Captured locals: the chosen option computes targets, applies at once, and sets the
            // text; onApplied runs afterwards with both.
            var targets = new List<int>();
            var notification = string.Empty;

            ShowApplyToPopup(title, info, new List<PopupDropdownOption>
            {
                new PopupDropdownOption("All transitions", () =>
                {
                    targets = GetAllTransitionIndices();
                    apply(targets);
                    notification = "Applied to\nall transitions!";
                }),
                new PopupDropdownOption("All following transitions", () =>
                {
                    targets = GetFollowingTransitionIndices();
                    apply(targets);
                    notification = "Applied to all\nfollowing transitions!";
                }),
                new PopupDropdownOption("All previous transitions", () =>
                {
                    targets = GetPreviousTransitionIndices();
                    apply(targets);
                    notification = "Applied to all\nprevious transitions!";
                }),
                new PopupDropdownOption("Only this transition", () =>
                {
                    // "Only this transition" targets the first selected index.
                    targets = new List<int> { _currentTransitionIndex };
                    apply(targets);
                    notification = "Applied to\nthis transition!";
                }),
                new PopupDropdownOption("The next transition", () =>
                {
                    targets = GetNextTransitionIndex();
                    apply(targets);
                    notification = "Applied to\nnext transition!";
                }),
                new PopupDropdownOption("The previous transition", () =>
                {
                    targets = GetPreviousTransitionIndex();
                    apply(targets);
                    notification = "Applied to\nprevious transition!";
                })
            }, () => onApplied(notification, targets));
        }

        private void ReplicateTriggerTo(TransitionData source, List<int> targets)
        {
            foreach (var idx in targets)
            {
                // Grouped targets keep the trigger their group enforces.
                if (_animationRegistry.IsTransitionInGroup(idx))
                {
                    continue;
                }

                var data = GetOrCreateTransitionOverride(idx);
                data.Trigger = source.Trigger;
                // The delay is copied only with autoplay; a manual source sets -1, matching
                // OnAutoplayChanged.
                data.DelayBeforeNext = source.Trigger == "autoplay"
                    ? source.DelayBeforeNext
                    : -1f;
            }
            CommitTransitionEdit();
            JigAnalytics.LogTransitionModified("ReplicateTrigger", source.Trigger);
        }

        private void ReplicateMotionTo(TransitionData source, List<int> targets)
        {
            foreach (var idx in targets)
            {
                // Easing and duration are copied to every target, creating overrides as needed.
                var data = GetOrCreateTransitionOverride(idx);
                data.EasingType = source.EasingType;
                data.TransitionDuration = source.TransitionDuration;
            }
            CommitTransitionEdit();
            JigAnalytics.LogTransitionModified("ReplicateMotion", source.EasingType);
        }

        private static List<int> GetAllTransitionIndices()
        {
            // Forward transitions 0 to StageCount-2, then -2 for the wrap-around: 4 steps give 0,
            // 1, 2, -2; a single step gives an empty list.
            var stageCount = StageManager.Instance.StageCount;
            var indices = new List<int>(stageCount);
            for (var i = 0; i < stageCount - 1; i++)
            {
                indices.Add(i);
            }
            if (stageCount >= 2)
            {
                indices.Add(-2);
            }
            return indices;
        }

        private List<int> GetFollowingTransitionIndices()
        {
            var stageCount = StageManager.Instance.StageCount;
            // With 5 steps and current 1 the result is 2, 3, -2; from -2 the position counts as 4,
            // no index follows, and -2 itself is not added, so the list is empty.
            var current = _currentTransitionIndex == -2 ? stageCount - 1 : _currentTransitionIndex;
            var indices = new List<int>();
            for (var i = current + 1; i < stageCount - 1; i++)
            {
                indices.Add(i);
            }
            if (_currentTransitionIndex != -2 && stageCount >= 2)
            {
                indices.Add(-2);
            }
            return indices;
        }

        // The virtual index is excluded because its tile is at the end of the sequence.
        private List<int> GetPreviousTransitionIndices()
        {
            // From index 2 the result is 0 and 1; from -2 with 5 steps it is 0 to 3.
            var current = _currentTransitionIndex == -2
                ? StageManager.Instance.StageCount - 1
                : _currentTransitionIndex;
            var indices = new List<int>();
            for (var i = 0; i < current; i++)
            {
                indices.Add(i);
            }
            return indices;
        }

        private List<int> GetNextTransitionIndex()
        {
            // After the wrap-around comes transition 0.
            if (_currentTransitionIndex == -2)
            {
                return new List<int> { 0 };
            }
            var next = _currentTransitionIndex + 1;
            // With 4 steps, index 2 has no forward neighbour and wraps to -2.
            return new List<int> { next < StageManager.Instance.StageCount - 1 ? next : -2 };
        }

        private List<int> GetPreviousTransitionIndex()
        {
            // Before the wrap-around comes the last forward transition, StageCount-2.
            if (_currentTransitionIndex == -2)
            {
                return new List<int> { StageManager.Instance.StageCount - 2 };
            }
            var prev = _currentTransitionIndex - 1;
            // Index 0 wraps back to -2.
            return new List<int> { prev >= 0 ? prev : -2 };
        }

        private List<int> GetSelectedTransitionIndices()
        {
            // A multi-selection with entries wins; otherwise the single selected index is
            // returned, which may be -1.
            if (_transitionSelection.IsMultiSelecting && _transitionSelection.MultiSelectedIndices.Count > 0)
            {
                return _transitionSelection.MultiSelectedIndices;
            }
            // Callers rely on _transitionSelection being set, which holds whenever a transition
            // has been loaded.
            return new List<int> { _transitionSelection.SelectedIndex };
        }

        private TransitionData ResolveCurrentTransition()
        {
            // Resolves against the stored overrides, so the result includes defaults for fields
            // the override leaves unset.
            var overrides = DataManager.Instance.JigData.JigStageData.TransitionOverrides;
            return TransitionData.ResolveByIndex(overrides, _currentTransitionIndex);
        }

        private static TransitionData GetOrCreateTransitionOverride(int index)
        {
            // Writing through this always leaves an override entry for the index, keyed by
            // TransitionData.KeyForIndex.
            return TransitionData.GetOrCreate(DataManager.Instance.JigData.JigStageData.TransitionOverrides,
                                              TransitionData.KeyForIndex(index));
        }

        private static int EasingToMotionIndex(string easing)
        {
            // Every value other than "linear", including null after a reset, shows as Ease-Out.
            return easing == "linear" ? 0 : 1;
        }

        private static string MotionIndexToEasing(int index)
        {
            return index == 0 ? "linear" : "easeOut";
        }

        #endregion

        #region Help hints

        /// <summary>
        /// Tags looked up in HintManager and used as keys in the _hints cache.
        /// </summary>
        private const string PivotHelp = "PivotHelp";
        private const string AnimationHelp = "animationHelp";
        private const string ViewpointHelp = "viewpointHelp";
        private const string MaterialPanelHelp = "materialPanelHelp";
        private const string AdvancedMaterialPanelHelp = "advancedMaterialPanelHelp";
        private const string MaterialReplicate = "materialReplicate";
        private const string ActionHelp = "actionHelp";
        private const string AnimationNavigateAsOneStepHelp = "animationNavigateAsOneStepHelp";
        private const string TransitionTriggerHelp = "transitionTriggerHelp";
        private const string TransitionMotionHelp = "transitionMotionHelp";

        /// <summary>
        /// One HintPanel per tag, created on first show and reused, so a hint can be closed by tag
        /// later.
        /// </summary>
        private readonly Dictionary<string, HintPanel> _hints = new Dictionary<string, HintPanel>();
        /// <summary>
        /// Hint layout passed to the constructor; with none, CreateHint returns null and help
        /// buttons do nothing.
        /// </summary>
        private readonly VisualTreeAsset _hintUXML;

        private void ShowHelpHint(string hintTag, VisualElement anchor, bool toggle = false,
            bool ignoreAlreadySeen = true, string text = "")
        {
            // A null hint, from a missing layout or an unknown tag, makes the button do nothing.
            var hint = GetOrCreateHint(hintTag, anchor);
            if (hint == null)
            {
                return;
            }

            // Toggling lets the ? button close the popover it opened.
            if (toggle && hint.IsShown)
            {
                hint.Hide(immediate: false, markAsSeen: false);
            }
            else
            {
                // Force takes ignoreAlreadySeen, so most help buttons reopen a hint already marked
                // seen.
                hint.Show(delay: 0f, force: ignoreAlreadySeen, duration: 0f,
                    title: "", text: text);
            }
        }

        private void HideHelpHint(string hintTag)
        {
            if (_hints.TryGetValue(hintTag, out var hint))
            {
                // Hidden without being marked seen, so a hint closed by a tab change can still
                // show as unseen later.
                hint.Hide(immediate: false, markAsSeen: false);
            }
        }

        private HintPanel GetOrCreateHint(string hintTag, VisualElement anchor)
        {
            // Cached panels keep the anchor they were created with; a later anchor argument is not
            // used.
            if (_hints.TryGetValue(hintTag, out var cached))
            {
                return cached;
            }

            var hint = CreateHint(hintTag, anchor);
            if (hint != null)
            {
                _hints[hintTag] = hint;
            }
            return hint;
        }

        // The hint content is read from the HintManager rather than duplicated into the panel.
        private HintPanel CreateHint(string hintTag, VisualElement anchor)
        {
            // A missing template or HintManager gives null without a warning; an unknown tag logs
            // one.
            if (_hintUXML == null || HintManager.Instance == null)
            {
                return null;
            }

            var hintController = HintManager.Instance.GetHintController(hintTag);
            var hintData = hintController?.Hint;
            if (hintData == null)
            {
                Debug.LogWarning($"AdvancedToolsPanel: no hint registered for '{hintTag}'.");
                return null;
            }

            var hint = new HintPanel(_hintUXML);
            // The hint's data is copied field by field into a new Hint for the panel.
            hint.SetupPanel(new Hint
            {
                Name = hintData.Name,
                Title = hintData.Title,
                Text = hintData.Text,
                MediaImage = hintData.MediaImage,
                MediaVideo = hintData.MediaVideo,
                LearnMoreUrl = hintData.LearnMoreUrl,
                OffsetX = hintData.OffsetX,
                OffsetY = hintData.OffsetY,
                Orientation = hintData.Orientation
            });

            // With no hint layer from UIManager, the hint is placed in this panel.
            var hintLayer = JigSingleton<UIManager>.Instance.HintLayer ?? this;
            hint.AnchorTo(anchor, hintLayer);
            return hint;
        }

        #endregion

        #region Tooltips

        /// <summary>
        /// Delay before a tooltip appears after the pointer enters.
        /// </summary>
        private const long TOOLTIP_DELAY_MS = 300L;

        private TooltipPanelController _tooltip;
        private TooltipPanelController _longFormTooltip;
        private IVisualElementScheduledItem _pendingTooltip;

        private void AddTooltip(VisualElement element, Func<string> text, bool longForm = false)
        {
            // Each enter cancels the pending show and schedules a new one, so moving across
            // controls shows only the last one's tooltip.
            element.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _pendingTooltip?.Pause();
                _pendingTooltip = schedule.Execute(() => ShowTooltip(text(), longForm))
                    .StartingIn(TOOLTIP_DELAY_MS);
            });
            // Leaving or pressing on the element cancels a pending tooltip and hides any shown
            // one; the press is caught on the way down so it runs before the control's own
            // handler.
            element.RegisterCallback<PointerLeaveEvent>(_ => HideTooltip());
            element.RegisterCallback<PointerDownEvent>(_ => HideTooltip(), TrickleDown.TrickleDown);
        }

        // Tooltips are desktop-only and never shown while the mouse button is held.
        private void ShowTooltip(string text, bool longForm)
        {
            // Off desktop, or when GameManager is absent, nothing is shown.
            if (GameManager.Instance == null || GameManager.Instance.CurrentDevice != DeviceCategory.Desktop)
            {
                return;
            }
            // An empty text means no tooltip, which is how conditional tooltips such as the Change
            // pivot one stay silent.
            if (Input.GetMouseButton(0) || string.IsNullOrEmpty(text))
            {
                return;
            }

            // The two controllers are created lazily on first use and then reused.
            if (longForm && _longFormTooltip == null)
            {
                _longFormTooltip = TooltipPanelController.Create(true);
            }
            else if (!longForm && _tooltip == null)
            {
                _tooltip = TooltipPanelController.Create(false);
            }
            (longForm ? _longFormTooltip : _tooltip).Show(Input.mousePosition, text, string.Empty);
        }

        private void HideTooltip()
        {
            // Hides both kinds, since it does not know which one is showing.
            _pendingTooltip?.Pause();
            _pendingTooltip = null;
            if (_tooltip != null)
            {
                _tooltip.Hide();
            }
            if (_longFormTooltip != null)
            {
                _longFormTooltip.Hide();
            }
        }

        #endregion

        /// <summary>
        /// Set only through SetLayoutMode, which may substitute Object for Steps.
        /// </summary>
        public AdvancedToolsMode CurrentMode { get; private set; }

        /// <summary>
        /// The panel's width in main canvas units, falling back to the standard width while the
        /// live width cannot be read.
        /// </summary>
        public float Width
        {
            // The layout is read only when every element was found; the fallback covers the time
            // before layout.
            get
            {
                var width = _controlsReady ? _panel.layout.width : float.NaN;
                if (float.IsNaN(width) || width <= 0f)
                {
                    width = DEFAULT_WIDTH;
                }
                // UIManager converts panel units into main canvas units.
                return JigSingleton<UIManager>.Instance.PanelToMainCanvasUnits(width);
            }
        }

        /// <summary>
        /// The width currently showing along the right of the screen: <see cref="Width" /> scaled
        /// by the slide, 0 while hidden.
        /// </summary>
        public float VisibleWidth => style.display == DisplayStyle.None ? 0f : Width * _slideProgress;

        /// <summary>
        /// Mirrors the base class's IsShown.
        /// </summary>
        public bool IsOn => IsShown;

        public void InitStepSelection(StepSelectionState stepSelection)
        {
            // Held for the panel's life, not tied to showing: a new step multi-selection switches
            // to the Steps tab even while the panel is hidden.
            _stepSelection = stepSelection;
            _stepSelection.MultiSelectionChanged += OnStepMultiSelectionChanged;
            _stepSelection.SelectionCleared += OnStepMultiSelectionCleared;
        }

        public bool Show(bool doTransition = true)
        {
            var deviceCategory = GameManager.Instance.CurrentDevice;
            // Showing is refused before the controls are ready, on devices other than desktop and
            // handheld, and when already shown; false tells the caller nothing happened.
            if (!_controlsReady || deviceCategory != DeviceCategory.Desktop && deviceCategory != DeviceCategory.Handheld || IsShown)
            {
                return false;
            }

            // Read once by AnimateIn, which resets it.
            _skipNextSlide = !doTransition;
            base.Show();

            // Opening the panel turns off its toggle button and hides the performance hints.
            var ui = JigSingleton<UIController>.Instance;
            // Opening clears the workspace toggle button's on state and hides the two
            // performance-indicator hints.
            ui.MainCanvasController.WorkspaceController.DisplayAdvancedToolsPanelButton.IsOn = false;
            JigSingleton<HintManager>.Instance.Hide("orangePerformanceIndicator", false);
            JigSingleton<HintManager>.Instance.Hide("redPerformanceIndicator", false);
            return true;
        }

        public bool Hide(bool doTransition = true)
        {
            if (!_controlsReady || !IsShown)
            {
                return false;
            }

            // The base class takes the inverse flag, so doTransition false hides without the
            // slide.
            base.Hide(!doTransition);
            return true;
        }

        /// <summary>
        /// True once InitTransitions has run, whether or not the panel is showing.
        /// </summary>
        public bool IsTransitionsInitialized => _transitionSelection != null;

        public void InitTransitions(TransitionSelectionState selection, TransitionLifecycleState lifecycle)
        {
            _transitionSelection = selection;
            _transitionLifecycle = lifecycle;
            // If the panel is already showing, subscriptions start now; otherwise OnShow adds
            // them.
            if (IsShown)
            {
                SubscribeToTransitionSelection();
            }
        }

        public void InitAnimationGroups(AnimationGroupSelectionState selection, AnimationGroupLifecycleState lifecycle)
        {
            _animationSelection = selection;
            _animationLifecycle = lifecycle;
            // Same rule as InitTransitions: subscribe now only if already shown.
            if (IsShown)
            {
                SubscribeToAnimationSelection();
            }
        }

        public AnimationGroupSelectionState AnimationSelection => _animationSelection;

        public AnimationGroupLifecycleState AnimationLifecycle => _animationLifecycle;

        protected override void OnShow()
        {
            // Opens on the Object tab with a selection, otherwise on the Step properties tab.
            var hasSelection = SelectionManager.Instance != null && SelectionManager.Instance.SelectionCount > 0;
            SetLayoutMode(hasSelection ? AdvancedToolsMode.Object : AdvancedToolsMode.Steps);
            // App events are subscribed on every show; SubscribeToAppEvents first removes any
            // earlier handlers.
            SubscribeToAppEvents();
            SubscribeToTransitionSelection();
            SubscribeToAnimationSelection();
        }

        protected override void OnHide()
        {
            // Everything subscribed in OnShow is dropped before selections are cleared, so the
            // clearing cannot switch tabs during the hide.
            UnsubscribeFromAppEvents();
            UnsubscribeFromTransitionSelection();
            // Closing clears any transition or animation group selection, so reopening starts
            // with nothing of them selected.
            if (_transitionSelection != null)
            {
                // Clear is called only when something is selected, to avoid raising a needless
                // cleared event.
                if (_transitionSelection.SelectedIndex != -1 || _transitionSelection.IsMultiSelecting)
                {
                    _transitionSelection.Clear();
                }
            }
            UnsubscribeFromAnimationSelection();
            if (_animationSelection?.SelectedGroup != null)
            {
                _animationSelection.Clear();
            }

            // Resetting to Object runs the layout pass, which turns off every tab's activity
            // according to IsShown.
            SetLayoutMode(AdvancedToolsMode.Object);
            // Any tooltip or pending tooltip is dropped with the panel.
            HideTooltip();
        }

        protected override void AnimateIn()
        {
            // A show with the flag set jumps straight to fully in after cancelling any slide, and
            // clears the flag for the next show.
            if (_skipNextSlide)
            {
                _skipNextSlide = false;
                CancelSlide();
                SetSlide(1f);
                return;
            }

            StartSlide(slideIn: true, onComplete: null);
        }

        protected override void AnimateOut(Action onComplete)
        {
            // The hide finishes through onComplete once the slide out completes.
            StartSlide(slideIn: false, onComplete);
        }

        private void StartSlide(bool slideIn, Action onComplete)
        {
            // The running slide is cancelled without its completion, so its onComplete never
            // fires.
            CancelSlide();

            // Blending from the current progress stops a reversal jumping before it eases back.
            var from = _slideProgress;
            // Each slide lasts 300 ms with OutQuad easing from the current progress, so reversing
            // at 0.6 animates from 0.6 to 0, not from 1.
            _slideAnimation = _panel.experimental.animation
                .Start(from, slideIn ? 1f : 0f, Mathf.RoundToInt(300f),
                    (_, progress) => SetSlide(progress));
            _slideAnimation.Ease(Easing.OutQuad);
            _slideAnimation.OnCompleted(() =>
            {
                // The field is cleared before onComplete runs, so a callback that starts a new
                // slide finds nothing running.
                _slideAnimation = null;
                onComplete?.Invoke();
            });
        }

        private void SetSlide(float progress)
        {
            _slideProgress = progress;
            // The panel is shifted right by 100 × (1 − progress) percent of its own width: 0 is
            // fully off screen, 0.25 sits 75% out, 1 sits in place.
            _panel.style.translate = new Translate(Length.Percent(100f * (1f - progress)), 0f);
        }

        // The completion callback is dropped before stopping, so a cancelled slide never runs it.
        private void CancelSlide()
        {
            // Nothing to cancel when no slide is running.
            if (_slideAnimation == null)
            {
                return;
            }
            // The completion callback is dropped before stopping, because stopping may count as
            // completion.
            _slideAnimation.OnCompleted(null);
            _slideAnimation.Stop();
            _slideAnimation = null;
        }

        public AdvancedToolsPanel(VisualTreeAsset uxml, VisualTreeAsset hintUxml, MaterialRowTemplates materialRowTemplates) : base(uxml, false)
        {
            // Hint layout and row templates are stored before any lookup, since later setup code
            // uses them.
            _hintUXML = hintUxml;
            _materialRowTemplates = materialRowTemplates;
            _panel = Require<VisualElement>("Panel");
            _body = Require<ScrollView>("Body");
            _title = Require<Label>("Title");
            _subtitleRow = Require<VisualElement>("SubtitleRow");
            _subtitleIcon = Require<VisualElement>("SubtitleIcon");
            _subtitle = Require<Label>("Subtitle");
            _proTag = Require<JigTag>("ProTag");
            _upgradeBanner = Require<VisualElement>("UpgradeBanner");
            // The order of these lookups sets the order MarkFirstSection uses.
            _transformSection = RequireSection("TransformSection");
            _actionSection = RequireSection("ActionSection");
            _materialSection = RequireSection("MaterialSection");
            _pivotSection = RequireSection("PivotSection");
            _stepAnimationSection = RequireSection("StepAnimationSection");
            _viewpointSection = RequireSection("ViewpointSection");
            _transitionSection = RequireSection("TransitionSection");
            _transitionMotionSection = RequireSection("TransitionMotionSection");
            _animationSection = RequireSection("AnimationSection");
            var closeButton = Require<JigIconButton>("CloseButton");

            QueryTransform();
            QueryPivot();
            QueryMaterial();
            QueryAction();
            QuerySteps();
            QueryTransition();
            QueryAnimation();
            // With any element missing, the panel returns here: nothing is registered, and the
            // guarded public members do nothing.
            if (!_controlsReady)
            {
                return;
            }

            this.StretchToParentSize();
            // Ignoring picking on the full-size root lets pointer events reach what lies beneath,
            // while child elements still receive their own.
            pickingMode = PickingMode.Ignore;

            var scrollbar = new JigScrollbar(_body);
            // Scrolling raises ContentMoved, as collapsing the Advanced section does.
            scrollbar.Scrolled += OwnedUI.ContentMoved;
            _body.hierarchy.Add(scrollbar);
            closeButton.clicked += OnCloseButtonClicked;
            RegisterTransform();
            RegisterPivot();
            RegisterMaterial();
            RegisterAction();
            RegisterSteps();
            RegisterTransition();
            RegisterAnimation();

            _upgradeBanner.RegisterCallback<ClickEvent>(_ => OnUpgradePlanClicked());
            // Detaching from its panel hides at once without a slide, which also runs the OnHide
            // cleanup.
            RegisterCallback<DetachFromPanelEvent>(_ => Hide(doTransition: false));
        }

        private void OnCloseButtonClicked()
        {
            Hide();
            // Closing with the button also turns off the workspace's advanced tools setting,
            // unlike a plain Hide.
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.AdvancedToolsEnabled = false;
            JigAnalytics.LogPropertyPanelHidden();
        }

        private void OnUpgradePlanClicked()
        {
            var upgradePopup = JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController;
            // Every upgrade entry point shows the same generic upgrade popup.
            upgradePopup.Show(true, "");
        }

        public void SetLayoutMode(AdvancedToolsMode mode)
        {
            // The Steps tab falls back to Object while camera viewpoints are disabled.
            if (mode == AdvancedToolsMode.Steps && !Features.IsCameraViewpointsEnabled)
            {
                mode = AdvancedToolsMode.Object;
            }

            CurrentMode = mode;
            SetLayoutForSelection();
        }

        // Visibility is driven by the committed tab and the selection.
        private void SetLayoutForSelection()
        {
            // A layout missing elements never gets here in a usable state, so the pass is skipped.
            if (!_controlsReady)
            {
                return;
            }
            var hasSelection = SelectionManager.Instance != null && SelectionManager.Instance.SelectionCount > 0;
            // The action and material sections need a rendered element in the selection.
            var anySelection = hasSelection && SelectionManager.Instance.IsTypeSelected<RenderedElement>();
            var isPropertyPanelAllowed = AccountManager.Instance != null && AccountManager.Instance.IsPropertyPanelAllowed;
            var isObjectMode = CurrentMode == AdvancedToolsMode.Object;

            // The header is refreshed first so its subtitle reflects the new tab.
            RefreshHeader();

            // The Pro tag appears only on the Object tab for accounts without the property panel;
            // the upgrade banner also needs a selection.
            _proTag.EnableInClassList(USS_HIDDEN, isPropertyPanelAllowed || !isObjectMode);
            _upgradeBanner.EnableInClassList(USS_HIDDEN, isPropertyPanelAllowed || !hasSelection || !isObjectMode);

            SetShown(_transformSection, hasSelection && isObjectMode);
            SetShown(_actionSection, anySelection && isObjectMode);
            SetShown(_materialSection, anySelection && isObjectMode);
            // The Advanced material section also needs rows built into it by the last
            // BuildMaterialRows.
            SetShown(_materialAdvancedSection, anySelection && isObjectMode && _materialHasAdvanced);
            SetShown(_pivotSection, CurrentMode == AdvancedToolsMode.Pivot);
            SetShown(_viewpointSection, CurrentMode == AdvancedToolsMode.Steps);
            SetShown(_stepAnimationSection, CurrentMode == AdvancedToolsMode.Steps);
            SetShown(_transitionSection, CurrentMode == AdvancedToolsMode.Transition);
            SetShown(_transitionMotionSection, CurrentMode == AdvancedToolsMode.Transition);
            SetShown(_animationSection, CurrentMode == AdvancedToolsMode.Animation);
            MarkFirstSection();

            // Activation follows visibility, and each call receives IsShown, so a hidden panel
            // turns every tab off; the Set…Active guards make repeated calls cheap.
            SetTransformActive(IsShown && hasSelection && isObjectMode);
            SetPivotActive(IsShown && CurrentMode == AdvancedToolsMode.Pivot);
            SetMaterialActive(IsShown && anySelection && isObjectMode);
            SetActionActive(IsShown && anySelection && isObjectMode);
            SetStepsActive(IsShown && CurrentMode == AdvancedToolsMode.Steps);
            SetTransitionActive(IsShown && CurrentMode == AdvancedToolsMode.Transition);
            SetAnimationActive(IsShown && CurrentMode == AdvancedToolsMode.Animation);
            // Each layout pass scrolls the body back to the top.
            _body.scrollOffset = Vector2.zero;
        }

        private static void SetShown(VisualElement element, bool shown)
        {
            element.EnableInClassList(USS_HIDDEN, !shown);
        }

        private void MarkFirstSection()
        {
            var markedFirst = false;
            foreach (var section in _sections)
            {
                // Only the first section without the hidden class gets the first-section class;
                // every other section has it removed.
                var isFirstShown = !markedFirst && !section.ClassListContains(USS_HIDDEN);
                section.EnableInClassList(USS_SECTION_FIRST, isFirstShown);
                markedFirst |= isFirstShown;
            }
        }

        private void RefreshHeader()
        {
            _title.text = CurrentMode switch
            {
                AdvancedToolsMode.Steps => "Step properties",
                AdvancedToolsMode.Transition => "Transition",
                AdvancedToolsMode.Animation => "Animation",
                _ => "Object properties"
            };
            // The subtitle comes from the tab's own label; the Object tab names the selection.
            var subtitle = CurrentMode switch
            {
                AdvancedToolsMode.Steps => GetStepLabel(),
                AdvancedToolsMode.Transition => GetTransitionLabel(),
                AdvancedToolsMode.Animation => GetAnimationLabel(),
                _ => GetSelectionLabel()
            };
            // The type icon is passed only on the Animation tab.
            SetSubtitle(subtitle, CurrentMode == AdvancedToolsMode.Animation ? _animationSelection?.SelectedGroup : null);
        }

        // The subtitle row hides while empty, and shows the animation type icon ahead of the text
        // whenever a group is given.
        private void SetSubtitle(string text, AnimationGroup group)
        {
            _subtitle.text = text;
            // An empty subtitle hides the whole row, icon included.
            SetShown(_subtitleRow, !string.IsNullOrEmpty(text));
            SetShown(_subtitleIcon, group != null);
            SetAnimationTypeIcon(_subtitleIcon, group);
        }

        private static void SetAnimationTypeIcon(VisualElement icon, AnimationGroup group)
        {
            // A group gets exactly one icon class, with playthrough as the fallback for anything
            // not loop or boomerang; null clears all three.
            icon.EnableInClassList("advanced-tools__summary-icon--loop", group != null && group.IsLoop);
            icon.EnableInClassList("advanced-tools__summary-icon--boomerang", group != null && group.IsBoomerang);
            icon.EnableInClassList("advanced-tools__summary-icon--playthrough",
                group != null && !group.IsLoop && !group.IsBoomerang);
        }

        public void SetCustomSelectionLabel(string text)
        {
            // Custom labels never carry an icon.
            SetSubtitle(text, null);
        }

        // Names the selected element, or describes a multiple, media or text selection.
        private static string GetSelectionLabel()
        {
            // No selection manager or nothing selected gives an empty label, which hides the
            // subtitle row.
            if (SelectionManager.Instance == null || !SelectionManager.Instance.IsSomethingSelected)
            {
                return string.Empty;
            }
            var element = SelectionManager.Instance.SelectedElement.JigElement();
            if (!element)
            {
                return string.Empty;
            }
            // A multi-selection is described, not named, even when the first element has a name.
            if (SelectionManager.Instance.SelectionCount > 1)
            {
                return "Multiple objects selected";
            }
            var model = element.GetJigModel();
            if (model != null && model.IsEasyImageVideoUpload())
            {
                return "Media";
            }
            return model != null && model.IsTextBox() ? "Text" : element.GetDisplayName();
        }

        private string GetStepLabel()
        {
            if (StageManager.Instance == null)
            {
                return string.Empty;
            }
            if (_stepSelection != null && _stepSelection.HasMultiSelection)
            {
                // The label counts multi-selected steps; otherwise the current step is shown
                // 1-based.
                return $"{_stepSelection.MultiSelectedIndices.Count} steps selected";
            }
            return $"Step {StageManager.Instance.CurrentStageIndex + 1}";
        }

        private string GetTransitionLabel()
        {
            if (_transitionSelection == null || StageManager.Instance == null)
            {
                return string.Empty;
            }
            // The count replaces the range only when more than one transition is selected.
            if (_transitionSelection.IsMultiSelecting && _transitionSelection.MultiSelectedIndices.Count > 1)
            {
                return $"{_transitionSelection.MultiSelectedIndices.Count} selected";
            }

            var index = _transitionSelection.SelectedIndex;
            if (index == -2)
            {
                // The wrap-around reads, for 6 steps, "From step 6 to 1"; forward index 2 reads
                // "From step 3 to 4", and -1 gives an empty label.
                return $"From step {StageManager.Instance.StageCount} to 1";
            }
            return index >= 0 ? $"From step {index + 1} to {index + 2}" : string.Empty;
        }

        private string GetAnimationLabel()
        {
            var group = _animationSelection?.SelectedGroup;
            // Steps shown 1-based, as on the step card.
            return group == null ? string.Empty : $"Steps {group.StartStepIndex + 1} to {group.EndStepIndex + 1}";
        }

        private void OnSelectionChanged(object arg0, object arg1)
        {
            // Selection events during pivot teardown are ignored, so they cannot pull the panel
            // back to the Object tab.
            if (IsPivotTearingDown)
            {
                return;
            }
            var anySelection = SelectionManager.Instance != null && SelectionManager.Instance.SelectionCount > 0;
            // Any selection goes to the Object tab; with none, the Pivot, Transition and Animation
            // tabs stay put and only refresh their layout.
            if (anySelection)
            {
                SetLayoutMode(AdvancedToolsMode.Object);
            }
            else if (CurrentMode is AdvancedToolsMode.Pivot or AdvancedToolsMode.Transition or AdvancedToolsMode.Animation)
            {
                SetLayoutForSelection();
            }
            else
            {
                // With nothing selected the panel falls back to the Step properties tab.
                SetLayoutMode(AdvancedToolsMode.Steps);
            }
        }

        private void OnStageChanged(object arg0, object arg1)
        {
            // A step change relabels the header, refreshes the Steps tab if open, and re-inits the
            // transform tab when its section is showing.
            RefreshHeader();
            RefreshSteps();
            if (!_transformSection.ClassListContains(USS_HIDDEN))
            {
                InitTransform();
            }
        }

        private void OnStepMultiSelectionChanged(List<int> _)
        {
            // Any new step multi-selection opens the Steps tab, whatever tab was showing.
            SetLayoutMode(AdvancedToolsMode.Steps);
        }

        private void OnStepMultiSelectionCleared()
        {
            // Only the header needs changing, and only when it is showing step labels.
            if (CurrentMode == AdvancedToolsMode.Steps)
            {
                RefreshHeader();
            }
        }

        private void SubscribeToAppEvents()
        {
            // Unsubscribing first means repeated shows never add a second handler.
            UnsubscribeFromAppEvents();
            EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }

        private void UnsubscribeFromAppEvents()
        {
            EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }

        private void SubscribeToTransitionSelection()
        {
            // Without a selection object there is nothing to subscribe to; InitTransitions
            // subscribes later if the panel is showing.
            if (_transitionSelection == null)
            {
                return;
            }
            UnsubscribeFromTransitionSelection();
            _transitionSelection.SelectionChanged += OnTransitionSelectionChanged;
            _transitionSelection.MultiSelectionChanged += OnTransitionMultiSelectionChanged;
            _transitionSelection.SelectionCleared += OnTransitionSelectionCleared;
        }

        private void UnsubscribeFromTransitionSelection()
        {
            if (_transitionSelection == null)
            {
                return;
            }
            _transitionSelection.SelectionChanged -= OnTransitionSelectionChanged;
            _transitionSelection.MultiSelectionChanged -= OnTransitionMultiSelectionChanged;
            _transitionSelection.SelectionCleared -= OnTransitionSelectionCleared;
        }

        private void OnTransitionSelectionChanged(int _)
        {
            OnAnyTransitionSelectionChanged();
        }

        private void OnTransitionMultiSelectionChanged(List<int> _)
        {
            OnAnyTransitionSelectionChanged();
        }

        // Selecting a transition releases the animation group selection, then shows the
        // Transition tab.
        private void OnAnyTransitionSelectionChanged()
        {
            // The animation handlers are dropped while clearing so the cleared event does not
            // switch the panel to Steps, then re-added before the panel moves to Transition.
            UnsubscribeFromAnimationSelection();
            _animationSelection?.Clear();
            SubscribeToAnimationSelection();
            // Show does nothing if the panel is already open or cannot open, and the tab is set
            // either way.
            Show();
            SetLayoutMode(AdvancedToolsMode.Transition);
        }

        private void OnTransitionSelectionCleared()
        {
            // While an animation group is selected, clearing transitions leaves the tab as it is.
            if (_animationSelection?.HasSelection ?? false)
            {
                return;
            }
            SetLayoutMode(AdvancedToolsMode.Steps);
            // The current step's tile is selected again in the ribbon after going back to Steps.
            ReselectCurrentStepTile();
        }

        private void SubscribeToAnimationSelection()
        {
            if (_animationSelection == null)
            {
                return;
            }
            UnsubscribeFromAnimationSelection();
            // Group data changes also refresh the header, since the subtitle shows the group's
            // range.
            _animationSelection.SelectionChanged += OnAnimationGroupSelected;
            _animationSelection.SelectionCleared += OnAnimationGroupSelectionCleared;
            if (_animationLifecycle != null)
            {
                _animationLifecycle.DataChanged += RefreshHeader;
            }
        }

        private void UnsubscribeFromAnimationSelection()
        {
            if (_animationSelection == null)
            {
                return;
            }
            _animationSelection.SelectionChanged -= OnAnimationGroupSelected;
            _animationSelection.SelectionCleared -= OnAnimationGroupSelectionCleared;
            if (_animationLifecycle != null)
            {
                _animationLifecycle.DataChanged -= RefreshHeader;
            }
        }

        private void OnAnimationGroupSelected(AnimationGroup group)
        {
            // Mirrors OnAnyTransitionSelectionChanged: selecting a group releases the transition
            // selection, then shows the Animation tab.
            UnsubscribeFromTransitionSelection();
            // The transition selection is cleared with its handlers off, so
            // OnTransitionSelectionCleared does not send the panel to Steps first.
            _transitionSelection?.Clear();
            SubscribeToTransitionSelection();
            Show();
            SetLayoutMode(AdvancedToolsMode.Animation);
        }

        private void OnAnimationGroupSelectionCleared()
        {
            // A remaining transition selection keeps the Transition tab in place.
            if (_transitionSelection?.HasSelection ?? false)
            {
                return;
            }
            SetLayoutMode(AdvancedToolsMode.Steps);
            // RefreshSteps runs explicitly, since the Steps tab may have been open already, in
            // which case SetLayoutMode would not reload it.
            RefreshSteps();
            ReselectCurrentStepTile();
        }

        private static void ReselectCurrentStepTile()
        {
            // The ribbon is reached through the UI controller; a missing one or a missing
            // StageManager skips the reselection.
            var ribbon = JigSingleton<UIController>.Instance?.MainCanvasController.StageRibbonPanelController;
            if (ribbon != null && StageManager.Instance != null)
            {
                ribbon.SelectStage(StageManager.Instance.CurrentStageIndex);
            }
        }

        // Tab and Shift+Tab cycle focus through the text fields of the given vector fields,
        // skipping fields that cannot take focus.
        private static void CycleTabThrough(params JigVectorField[] fields)
        {
            // The ring holds every TextField inside the given vector fields, in order, so focus
            // goes field by field and axis by axis.
            var ring = new List<TextField>();
            foreach (var vectorField in fields)
            {
                ring.AddRange(vectorField.Query<TextField>().ToList());
            }

            for (var i = 0; i < ring.Count; i++)
            {
                // A per-iteration copy of the index, so each callback keeps its own position in
                // the ring.
                var index = i;
                ring[i].RegisterCallback<KeyDownEvent>(evt =>
                {
                    // Both the Tab key and a tab character are stopped so no tab is typed into the
                    // text; only the key event moves focus, once.
                    if (evt.keyCode != KeyCode.Tab && evt.character != '\t')
                    {
                        return;
                    }
                    evt.StopPropagation();
                    if (evt.keyCode == KeyCode.Tab)
                    {
                        FocusInRing(ring, index, evt.shiftKey ? -1 : 1);
                    }
                }, TrickleDown.TrickleDown);
            }
        }

        private static void FocusInRing(List<TextField> ring, int index, int step)
        {
            // Tries at most Count fields, wrapping in both directions: with 9 fields, index 8
            // forward gives 0, and index 0 backward gives ((0 − 1) % 9 + 9) % 9 = 8. If none can
            // take focus, focus stays.
            for (var i = 1; i <= ring.Count; i++)
            {
                var textField = ring[((index + step * i) % ring.Count + ring.Count) % ring.Count];
                if (textField.canGrabFocus)
                {
                    textField.Focus();
                    return;
                }
            }
        }

        private static void ShowApplyToPopup(string title, string info, List<PopupDropdownOption> options,
            Action onApplied = null)
        {
            // The shared media popup is reconfigured for each call, so only one apply-to dialog
            // exists at a time.
            var popup = JigSingleton<UIManager>.Instance.PopupMedia;
            popup.Configure(title, info, PopupType.Info, false, "Don't show this again", true);
            popup.CreateDropdown(options, null);
            popup.Show(new PopupButton[]
            {
                PopupButton.Primary("Apply", () =>
                {
                    // Apply runs the chosen dropdown option first and then onApplied, which is the
                    // order the replicate popups depend on; Cancel runs neither.
                    popup.CurrentDropdownCallback?.Invoke();
                    onApplied?.Invoke();
                }, true, null),
                PopupButton.Secondary("Cancel", null, true, null)
            });
        }

        private static void RegisterCommit(JigTextField textField, Action commit)
        {
            // Submitting also ends the edit, so Enter commits through the same handler as losing
            // focus.
            textField.EndEditOnSubmit = true;
            textField.OnEditEnded += commit;
        }

        private VisualElement RequireSection(string name)
        {
            var section = Require<VisualElement>(name);
            // Missing sections have already cleared _controlsReady in Require and are left out of
            // the list.
            if (section != null)
            {
                _sections.Add(section);
            }
            return section;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // Looks up the first descendant of type T with this name; a miss logs the type and
            // name and clears _controlsReady, so the panel stays inert.
            var element = this.Q<T>(name);
            if (element == null)
            {
                _controlsReady = false;
                Debug.LogError("AdvancedToolsPanel: AdvancedTools.uxml has no " + typeof(T).Name + " named \"" + name + "\".");
            }
            return element;
        }
    }
}
