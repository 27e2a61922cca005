/*
 * Runs a modal that collects model upload optimization options and hands them back through a
 * confirm or cancel callback. The constructor resolves every named UXML element, and if any is
 * missing the panel stays unusable with no handlers wired. Show loads the options into the
 * switches, the decimation slider and the text field. The slider and field are kept in step by
 * ApplyRate, SnapRate and a shared _syncingRate flag, so their change handlers do not feed back
 * into each other. Confirm saves the chosen options before reporting them, while the backdrop,
 * close and cancel buttons all route to Cancel. AnimateIn and AnimateOut fade and scale the
 * overlay and card, and _hideAnimation tracks an unfinished hide so that a re-show or a detach can
 * stop it.
 */
using System;
using System.Globalization;
using QuanoRen;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Modal for configuring model upload optimization: automatic optimization and geometry
    /// decimation. Shown before importing a model so the options apply to that import.
    /// </summary>
    public class ModelOptimizationModalPanel : JigPanel
    {
        /// <summary>
        /// Shows one decimal digit, so a snapped rate such as 0.5 displays as "0.5".
        /// </summary>
        private const string RATE_FORMAT = "0.0";
        // Matches the labeled slider's own one-decimal display
        private const float RATE_PRECISION = 10f;

        private const string AUTO_OPTIMIZE_HINT_NAME = "modelAutoOptimizationHint";
        private const string DECIMATE_HINT_NAME = "modelGeometryDecimationHint";
        private const string AUTO_OPTIMIZE_HINT_TITLE = "Automatic optimization";
        private const string AUTO_OPTIMIZE_HINT_TEXT = "Automatically optimizes imported models to improve performance " +
                                                       "while preserving their appearance. Turn this off to import the " +
                                                       "model unchanged.";
        private const string DECIMATE_HINT_TITLE = "Geometry decimation";
        private const string DECIMATE_HINT_TEXT = "Reduces triangle count, lower values mean faster performance but " +
                                                  "less detail";

        private const int SHOW_DURATION_MS = 350;
        private const int HIDE_DURATION_MS = 200;
        private const float SCALE_FROM = 0.95f;
        private const float SCALE_TO = 1f;

        private readonly VisualElement _overlay;
        private readonly VisualElement _card;
        private readonly Label _title;
        private readonly JigIconButton _closeButton;
        private readonly JigTag _betaTag;
        private readonly JigSwitch _autoOptimizeSwitch;
        private readonly JigSwitch _decimateSwitch;
        private readonly JigSlider _decimationSlider;
        private readonly JigTextField _decimationField;
        private readonly JigButton _cancelButton;
        private readonly JigButton _continueButton;

        /// <summary>
        /// Fixed in the constructor; when false, Show returns early and no buttons or callbacks are
        /// wired.
        /// </summary>
        private readonly bool _controlsReady;
        private readonly VisualTreeAsset _hintUXML;
        /// <summary>
        /// Set once in ConfigureControls; the two hint panels below are created lazily on the first
        /// click of their info buttons.
        /// </summary>
        private bool _hintsAvailable;
        private HintPanel _autoOptimizeHint;
        private HintPanel _decimateHint;

        private Action<ModelUploadOptimizationOptions> _onConfirm;
        private Action _onCancel;
        /// <summary>
        /// True while code is itself writing the slider or field, so the change handlers those
        /// writes would trigger skip their update instead of looping.
        /// </summary>
        private bool _syncingRate;
        /// <summary>
        /// Non-null only while a hide fade is running; its completion clears it.
        /// </summary>
        private ValueAnimation<float> _hideAnimation;

        /// <summary>
        /// False when the required elements were missing from the UXML. Consumers must fall
        /// back to a plain import rather than leaving an uploader stalled on a modal that
        /// never appears.
        /// </summary>
        public bool IsUsable => _controlsReady;

        public ModelOptimizationModalPanel(VisualTreeAsset uxml, VisualTreeAsset hintUXML) : base(uxml)
        {
            _hintUXML = hintUXML;

            _overlay = this.Q<VisualElement>("Overlay");
            _card = this.Q<VisualElement>("Card");
            _title = this.Q<Label>("Title");
            _closeButton = this.Q<JigIconButton>("CloseButton");
            _betaTag = this.Q<JigTag>("BetaTag");
            _autoOptimizeSwitch = this.Q<JigSwitch>("AutoOptimizeSwitch");
            _decimateSwitch = this.Q<JigSwitch>("DecimateSwitch");
            _decimationSlider = this.Q<JigSlider>("DecimationSlider");
            _decimationField = this.Q<JigTextField>("DecimationValueField");
            _cancelButton = this.Q<JigButton>("CancelButton");
            _continueButton = this.Q<JigButton>("ContinueButton");

            _controlsReady = _overlay != null &&
                             _card != null &&
                             _title != null &&
                             _closeButton != null &&
                             _betaTag != null &&
                             _autoOptimizeSwitch != null &&
                             _decimateSwitch != null &&
                             _decimationSlider != null &&
                             _decimationField != null &&
                             _cancelButton != null &&
                             _continueButton != null;

            if (!_controlsReady)
            {
                Debug.LogError("ModelOptimizationModalPanel: required elements not found in UXML");
                // Returning leaves every handler unwired, so the panel can never be shown.
                return;
            }

            ConfigureControls();
            RegisterEventHandlers();

            // OnPanelHidden collapses the overlay once the base panel reports it hidden.
            Hidden += OnPanelHidden;
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                // A detach while shown, or while a hide fade is still running, is finished at once
                // through ForceHide, which stops the fade first.
                if (IsShown || _hideAnimation != null)
                {
                    ForceHide();
                }
            });

            // Full-screen overlay; explicit because absolute positioning does not
            // inherit anchoring from the container
            style.position = Position.Absolute;
            style.left = 0f;
            style.top = 0f;
            style.right = 0f;
            style.bottom = 0f;

            // Like the hidden overlay, the root ignores picking until Show, so the full-screen
            // element does not block clicks beneath it.
            pickingMode = PickingMode.Ignore;
        }

        private void ConfigureControls()
        {
            _betaTag.Variant = JigTag.TagVariant.Beta;
            _autoOptimizeSwitch.label = "Optimize model automatically";
            _decimateSwitch.label = "Decimate geometry";
            _decimationSlider.Variant = JigSlider.SliderVariant.Range;
            // The 0 to 1 range matches the clamp in SnapRate.
            _decimationSlider.lowValue = 0f;
            _decimationSlider.highValue = 1f;
            // Committing a half-typed number on focus-out is more useful here than reverting it
            _decimationField.ValidateOnFocusLost = false;

            _cancelButton.Type = JigButton.ButtonType.Secondary;
            _cancelButton.Label = "Cancel";
            _continueButton.Type = JigButton.ButtonType.Primary;
            _continueButton.Label = "Continue";

            // Hints need both the hint UXML and a HintManager in the scene.
            _hintsAvailable = _hintUXML != null &&
                              UnityEngine.Object.FindAnyObjectByType<HintManager>(FindObjectsInactive.Include) != null;

            _autoOptimizeSwitch.ShowInfoOnLabel = _hintsAvailable;
            _decimateSwitch.ShowInfoOnLabel = _hintsAvailable;

            if (!_hintsAvailable)
            {
                Debug.LogWarning("ModelOptimizationModalPanel: hint UXML or HintManager missing; the " +
                                 "switch help buttons are hidden.");
                return;
            }

            WireInfoButton(_autoOptimizeSwitch, ToggleAutoOptimizeHint);
            WireInfoButton(_decimateSwitch, ToggleDecimateHint);
        }

        private static void WireInfoButton(JigSwitch labeledSwitch, Action<VisualElement> toggleHint)
        {
            // The info button is found by its USS class inside the switch.
            var info = labeledSwitch.Q<JigIconButton>(className: "jig-switch__info");
            if (info == null)
            {
                // UXML structure changed; hide the affordance rather than show a
                // button that does nothing.
                Debug.LogWarning($"ModelOptimizationModalPanel: no info button on '{labeledSwitch.label}'; " +
                                 "its hint is unreachable.");
                labeledSwitch.ShowInfoOnLabel = false;
                return;
            }

            // The button itself is passed on so that the hint can be anchored to it.
            info.clicked += () => toggleHint(info);
        }

        private void ToggleAutoOptimizeHint(VisualElement anchor)
        {
            // Created on first use only and reused afterwards; CreateHint passes the clicked
            // button and the overlay to AnchorTo.
            _autoOptimizeHint ??= CreateHint(AUTO_OPTIMIZE_HINT_NAME,
                AUTO_OPTIMIZE_HINT_TITLE,
                AUTO_OPTIMIZE_HINT_TEXT,
                anchor,
                HintOrientation.TopRight);
            _autoOptimizeHint?.ShowOnClicked();
        }

        private void ToggleDecimateHint(VisualElement anchor)
        {
            // Same lazy creation as the automatic-optimization hint, but with a bottom-right
            // orientation.
            _decimateHint ??= CreateHint(DECIMATE_HINT_NAME,
                DECIMATE_HINT_TITLE,
                DECIMATE_HINT_TEXT,
                anchor,
                HintOrientation.BottomRight);
            _decimateHint?.ShowOnClicked();
        }

        private HintPanel CreateHint(string name,
            string title,
            string text,
            VisualElement anchor,
            HintOrientation orientation)
        {
            var panel = new HintPanel(_hintUXML);
            panel.SetupPanel(new Hint
            {
                Name = name,
                Title = title,
                Text = text,
                LearnMoreUrl = "https://www.maker.example/help-center/3d-model-optimization?utm_source=internal-app&utm_campaign=help&utm_medium=app&utm_content=Tooltips",
                Orientation = orientation
            });
            panel.AnchorTo(anchor, _overlay);
            return panel;
        }

        private void RegisterEventHandlers()
        {
            _closeButton.clicked += Cancel;
            _cancelButton.clicked += Cancel;
            _continueButton.clicked += Confirm;

            // Backdrop click cancels; clicks on the card itself are swallowed so they
            // do not reach the overlay
            _overlay.RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.target == _overlay)
                {
                    Cancel();
                }
            });
            _card.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());

            // Toggling decimation only shows or hides the rate controls; the rate value itself is
            // kept.
            _decimateSwitch.RegisterValueChangedCallback(evt => UpdateDecimationVisibility(evt.newValue));
            _decimationSlider.RegisterValueChangedCallback(evt => OnSliderChanged(evt.newValue));

            // Editing the field applies as you type; leaving the field normalizes the
            // text to the slider's formatted value.
            _decimationField.OnValueChanged += OnFieldChanged;
            _decimationField.RegisterCallback<FocusOutEvent>(OnFieldFocusOut);
        }

        /// <summary>
        /// Shows the modal. Exactly one of <paramref name="onConfirm"/> /
        /// <paramref name="onCancel"/> fires, once, if the panel is still shown then;
        /// a panel hidden externally (<see cref="Hide"/>, view reset) reports neither.
        /// </summary>
        public void Show(string title,
                         ModelUploadOptimizationOptions initial,
                         Action<ModelUploadOptimizationOptions> onConfirm,
                         Action onCancel = null)
        {
            if (!_controlsReady)
            {
                // Unusable instance; callers gate on IsUsable, so the callbacks were
                // never stored and nothing is stalled.
                return;
            }

            _onConfirm = onConfirm;
            _onCancel = onCancel;

            _title.text = title;

            // A null initial falls back to the saved options from
            // ModelUploadOptimizationOptions.Load.
            ModelUploadOptimizationOptions settings = initial ?? ModelUploadOptimizationOptions.Load();
            // Setting the values without notify keeps the switch callbacks quiet, so the rate and
            // visibility are applied explicitly below.
            _autoOptimizeSwitch.SetValueWithoutNotify(settings.AutoOptimize);
            _decimateSwitch.SetValueWithoutNotify(settings.HasDecimation);
            // The starting rate is clamped and snapped before display; for example, a stored 0.52
            // becomes 0.5 on both the slider and the field.
            ApplyRate(SnapRate(settings.DecimationRate));
            UpdateDecimationVisibility(settings.HasDecimation);

            // Stopping a running hide fade first keeps its completion callback from running after
            // this show.
            StopHideAnimation();
            pickingMode = PickingMode.Position;
            _overlay.style.display = DisplayStyle.Flex;
            // This parameterless Show comes from the base panel.
            Show();
            BringToFront();
        }

        public void Hide(bool immediate = false)
        {
            if (!IsShown)
            {
                return;
            }

            base.Hide(immediate);
        }

        private void Confirm()
        {
            // Ignored when the panel is not shown, so a second click cannot report the result
            // twice.
            if (!IsShown)
            {
                return;
            }

            var options = new ModelUploadOptimizationOptions
            {
                AutoOptimize = _autoOptimizeSwitch.value,
                HasDecimation = _decimateSwitch.value,
                DecimationRate = _decimationSlider.value
            };

            // Saved before hiding, so these options become the defaults the next time Show
            // receives a null initial.
            options.Save();

            // The callback is read before Hide, so the one invoked belongs to this showing even if
            // a Hidden handler calls Show with new callbacks.
            Action<ModelUploadOptimizationOptions> onConfirm = _onConfirm;
            Hide();
            onConfirm?.Invoke(options);
        }

        private void Cancel()
        {
            if (!IsShown)
            {
                return;
            }

            // Same order as Confirm: capture the callback, hide, then report.
            Action onCancel = _onCancel;
            Hide();
            onCancel?.Invoke();
        }

        private void UpdateDecimationVisibility(bool decimate)
        {
            DisplayStyle display = decimate ? DisplayStyle.Flex : DisplayStyle.None;
            _decimationSlider.style.display = display;
            _decimationField.style.display = display;
        }

        private void OnSliderChanged(float value)
        {
            // Skips the changes made by ApplyRate or OnFieldChanged themselves.
            if (_syncingRate)
            {
                return;
            }

            // Dragging snaps to tenths and rewrites the field; for example, 0.46 becomes 0.5 and
            // the text "0.5".
            ApplyRate(SnapRate(value));
        }

        // Applies while typing so the slider tracks the field; the field text itself is
        // left as typed until focus leaves it.
        private void OnFieldChanged(string text)
        {
            if (_syncingRate)
            {
                return;
            }

            // Text that does not parse with invariant culture, such as a comma decimal, letters or
            // a lone "-", leaves the slider unchanged.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return;
            }

            // Only the slider moves here, and the field text stays as typed; the flag keeps the
            // slider write from echoing back.
            _syncingRate = true;
            _decimationSlider.SetValueWithoutNotify(SnapRate(value));
            _syncingRate = false;
        }

        private void OnFieldFocusOut(FocusOutEvent _)
        {
            // Normalize the text to the resolved rate ("0.52" -> "0.5", "abc" -> the
            // current value) rather than committing whatever was last typed
            ApplyRate(_decimationSlider.value);
        }

        private void ApplyRate(float rate)
        {
            // The flag covers both writes so that OnFieldChanged does not re-enter, should the
            // field's Value setter raise OnValueChanged.
            _syncingRate = true;
            _decimationSlider.SetValueWithoutNotify(rate);
            string text = FormatRate(rate);
            // Writing only when the text differs avoids resetting text that already matches.
            if (_decimationField.Value != text)
            {
                _decimationField.Value = text;
            }

            _syncingRate = false;
        }

        private static float SnapRate(float rate)
        {
            // Clamps to 0..1, then rounds to tenths: 0.52 goes to 5.2, then 5, then 0.5; 1.37
            // clamps to 1 and stays 1.0; -0.3 becomes 0.
            return Mathf.Round(Mathf.Clamp01(rate) * RATE_PRECISION) / RATE_PRECISION;
        }

        private static string FormatRate(float rate)
        {
            // Invariant culture keeps a dot as the decimal separator, so the text parses back in
            // OnFieldChanged.
            return rate.ToString(RATE_FORMAT, CultureInfo.InvariantCulture);
        }

        protected override void AnimateIn()
        {
            // The starting values are set before the animations so the first frame is transparent
            // and scaled down.
            _overlay.style.opacity = 0f;
            _card.style.opacity = 0f;
            _card.style.scale = new Scale(new Vector3(SCALE_FROM, SCALE_FROM, 1f));

            // Three animations run in parallel for 350 ms: the overlay fade, the card fade, and
            // the card scale from 0.95 to 1.
            _overlay.experimental.animation.Start(0f, 1f, SHOW_DURATION_MS,
                (element, value) => element.style.opacity = value);

            _card.experimental.animation.Start(0f, 1f, SHOW_DURATION_MS,
                (element, value) => element.style.opacity = value);

            _card.experimental.animation.Start(SCALE_FROM, SCALE_TO, SHOW_DURATION_MS,
                (element, value) => element.style.scale = new Scale(new Vector3(value, value, 1f)));
        }

        protected override void AnimateOut(Action onComplete)
        {
            // Hiding runs the reverse over 200 ms, with the card shrinking back to 0.95 as it
            // fades.
            _overlay.experimental.animation.Start(1f, 0f, HIDE_DURATION_MS,
                (element, value) => element.style.opacity = value);

            _card.experimental.animation.Start(1f, SCALE_FROM, HIDE_DURATION_MS,
                (element, value) => element.style.scale = new Scale(new Vector3(value, value, 1f)));

            // Completion is tracked on the card's opacity animation.
            _hideAnimation = _card.experimental.animation.Start(1f, 0f, HIDE_DURATION_MS,
                (element, value) => element.style.opacity = value);
            // Clearing the field before onComplete marks the hide as finished, so the detach
            // handler and StopHideAnimation no longer treat it as running.
            _hideAnimation.onAnimationCompleted += () =>
            {
                _hideAnimation = null;
                onComplete();
            };
        }

        private void OnPanelHidden()
        {
            _overlay.style.display = DisplayStyle.None;
            pickingMode = PickingMode.Ignore;
        }

        private void ForceHide()
        {
            // Stops and forgets any hide fade, then hides immediately through the base, bypassing
            // the IsShown check in Hide so that a hide already animating can still be cut short.
            StopHideAnimation();
            base.Hide(true);
        }

        private void StopHideAnimation()
        {
            if (_hideAnimation != null)
            {
                _hideAnimation.Stop();
                _hideAnimation = null;
            }
        }
    }
}
