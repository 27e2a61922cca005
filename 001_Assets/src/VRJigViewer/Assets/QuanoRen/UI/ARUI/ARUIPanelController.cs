/*
 * Runs the on-screen panel shown while a jig is viewed in AR or flat mode. It covers the stage
 * counter and instructions, step navigation, the options list, the explode slider, the stage sound
 * button, the scale readout, the autoplay progress bar and several prompts. OnEnable subscribes to
 * stage, placement and recording events and to the transition host's playback events, then resets
 * the panel to an invisible, non-interactive state. OnJigPlaced fades the panel in, enables its
 * controls and starts autoplay and stage sound. OnStageChanged refreshes labels, sound and explode
 * state for each step and may raise the notification or upgrade popup. OnDisable removes the same
 * handlers and clears per-session flags, so the next enable starts fresh.
 */
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.Helpers;
using QuanoRen.Core.Transitions;
using QuanoRen.Core.Data;
using QuanoRen.UIToolkit;
using System;
using System.Linq;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class ARUIPanelController : UIPanel
    {
        /// <summary>
        /// Selects which sound controls are visible: Off hides all three buttons, Error shows only
        /// the error button, Ended shows only the replay button, and Playing or Pause show the main
        /// sound button with its on or off icon.
        /// </summary>
        private enum SoundButtonState
        {
            Playing,
            Pause,
            Error,
            Off,
            Ended
        }

        /// <summary>
        /// Seconds between reaching the last stage and the AR notification appearing; used as the
        /// prepended interval in TryShowARNotificationPanel.
        /// </summary>
        [SerializeField]
        private float _arNotificationShowDelay = 3f;

        /// <summary>
        /// Error text from the most recent PlayStageSound result callback. It is overwritten on
        /// every result, including successful ones, and is displayed by OnSoundErrorButtonClicked.
        /// </summary>
        private string _soundErrorMessage = string.Empty;

        [SerializeField]
        private RectTransform _backButtonRect;

        [SerializeField]
        private ARRepositionPanelController _repositionPanelController;

        [SerializeField]
        private Button _backButton;

        /// <summary>
        /// Delay in seconds before the back button collapses after placement; it is passed to
        /// SetDelay in AnimateBackButton.
        /// </summary>
        [SerializeField]
        private float _backButtonDisplayDuration;

        [SerializeField]
        private TextMeshProUGUI _backButtonText;

        [SerializeField]
        private string _backButtonString;

        [SerializeField]
        private string _backButtonViewOnlyString;

        [SerializeField]
        private Button _previousButton;

        [SerializeField]
        private JigButton _nextButton;

        /// <summary>
        /// Background colour of the viewing mode button in AR mode; the On colour below is used in
        /// Flat mode.
        /// </summary>
        [SerializeField]
        private Color _presentButtonBackgroundOffColor;

        [SerializeField]
        private Color _presentButtonBackgroundOnColor;

        /// <summary>
        /// Icon tint for the viewing mode image in AR mode; _presentingColor is its tint in Flat
        /// mode.
        /// </summary>
        [SerializeField]
        private Color _normalColor;

        [SerializeField]
        private Color _presentingColor;

        [SerializeField]
        private float _repositionDisplayDuration;

        [SerializeField]
        private TextMeshProUGUI _stageCountLabel;

        [SerializeField]
        private TextMeshProUGUI _stageInstructionsLabel;

        [SerializeField]
        private GameObject _stageInstructionsLabelLayout;

        [SerializeField]
        private ScrollRect _stageInstructionsScrollRect;

        [SerializeField]
        private AnimationCurve _buttonAnimationCurve;

        [SerializeField]
        private CanvasGroup _activeJigCanvasGroup;

        [SerializeField]
        private CanvasGroup _globalCanvasGroup;

        [SerializeField]
        private CanvasGroup _stageInstructionsCanvasGroup;

        [SerializeField]
        private CanvasGroup _arOptionsCanvasGroup;

        [SerializeField]
        private GameObject _stepsPanel;

        [SerializeField]
        private CanvasGroup _scaleCanvasGroup;

        [SerializeField]
        private TextMeshProUGUI _scaleLabel;

        [SerializeField]
        private SVGImage _scaleBackgroundImage;

        public RectTransform BackButtonRect
        {
            get { return _backButtonRect; }
        }
        public JigToggleButtons LabelsToggleButton
        {
            get { return _labelsToggleButton; }
        }

        /// <summary>
        /// Captured in Awake from the back button's initial height, so collapsing sets the width
        /// equal to the height.
        /// </summary>
        private float _backButtonClosedSize;
        /// <summary>
        /// The back button's initial width. OnEnable restores it so every session starts with the
        /// button fully open.
        /// </summary>
        private float _backButtonOpenSize;
        /// <summary>
        /// When true, the fade methods below return early and placement fades the panels to zero.
        /// The value is stored in PlayerPrefs under "hideARUI".
        /// </summary>
        private bool _hideUI;

        #region Options

        [SerializeField]
        private VideoRecorder _videoRecorder;

        [SerializeField]
        private JigToggleButtons _recordButton;

        [SerializeField]
        private JigExampleTutorialController _jigExampleTutorialController;

        /// <summary>
        /// Vertical gap added per button when the options list expands; see the stacking formula in
        /// SetOptionsPanel.
        /// </summary>
        [SerializeField]
        private float _optionButtonsSpacing = 10;

        /// <summary>
        /// Inset of the viewing mode button from the panel corner whenever it is reparented to the
        /// panel root.
        /// </summary>
        [SerializeField]
        private float _borderSpacing = 30f;

        [SerializeField]
        private JigToggleButtons _labelsToggleButton;

        [SerializeField]
        private JigToggleButtons _optionsToggleButton;

        [SerializeField]
        private Button _shareJigButton;

        #endregion

        #region AR Notification
        [SerializeField]
        private ARNotificationController _arNotificationController;

        /// <summary>
        /// Pending delayed show of the AR notification. OnDisable kills it so the notification
        /// cannot appear after the panel closes.
        /// </summary>
        private Sequence _arNotificationDelaySequence;

        /// <summary>
        /// Limits the notification to one show per enable; OnDisable resets it.
        /// </summary>
        private bool _arNotificationSeen;
        #endregion

        #region Explode Jig
        [Header("Explode Jig")]
        [SerializeField]
        private JigToggleButtons _explodeJigToggleButton;

        [SerializeField]
        private Slider _explodeJigSlider;

        [SerializeField]
        private CanvasGroup _explodeJigSliderCanvasGroup;
        #endregion

        #region Stage Sound

        [Header("Stage Sound")]
        [SerializeField]
        private Button _soundButton;

        [SerializeField]
        private Button _playSoundButton;

        [SerializeField]
        private GameObject _soundOnIcon;

        [SerializeField]
        private GameObject _soundOffIcon;

        [SerializeField]
        private Button _soundErrorButton;

        #endregion

        #region Viewing Mode ToggleGroup
        [Header("")]
        [SerializeField]
        private Button _viewingModeButton;

        [SerializeField]
        private SVGImage _viewingModeBackgroundImage;

        [SerializeField]
        private Image _viewingModeImage;

        [SerializeField]
        private Sprite _arModeSprite;

        [SerializeField]
        private Sprite _flatModeSprite;
        #endregion

        #region AutoPlay

        [Header("AutoPlay")]
        [SerializeField]
        private Image _stepDurationImage;

        #endregion

        #region Desktop QR Prompts

        [Header("Desktop QR Prompts")]
        [SerializeField]
        private GameObject _viewQRCodeButton;

        [SerializeField]
        private SimpleQRCodePanelController _smallQRCode;
        #endregion

        /// <summary>
        /// Last CentreLock x scale seen by Update. OnEnable seeds it so enabling the panel does not
        /// immediately pop the scale readout.
        /// </summary>
        private float _lastCentreLockScale;
        public override void Awake()
        {
            base.Awake();
            // Both sizes are read here, before any tween changes the rect, so they hold the
            // authored layout.
            _backButtonClosedSize = _backButtonRect.sizeDelta.y;
            _backButtonOpenSize = _backButtonRect.sizeDelta.x;
            // Starts with the scale readout invisible and any leftover fade killed.
            ResetScalePanel();
        }

        protected override void Start()
        {
            base.Start();
            if (JigSingleton<ServerManager>.Instance.IsDemo)
            {
                SetForDemo();
            }
            // Any positive stored value hides the UI; a missing key reads as 0, so the UI is shown
            // by default.
            _hideUI = PlayerPrefs.GetInt("hideARUI") > 0 ? true : false;
        }

        private void Update()
        {
            // Polls once per frame, and only in AR mode. The exact float comparison means any
            // change to the CentreLock scale, however small, shows the readout again.
            if (JigSingleton<ARManager>.Instance.CurrentMode == ARManager.ViewingMode.AR && JigSingleton<GameManager>.Instance.CentreLock.transform.localScale.x != _lastCentreLockScale)
            {
                _lastCentreLockScale = JigSingleton<GameManager>.Instance.CentreLock.transform.localScale.x;
                ShowScalePanel(JigSingleton<GameManager>.Instance.CentreLock.transform.localScale.x);
            }
        }

        private void SetForDemo()
        {
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                _recordButton.gameObject.SetActive(false);
            }
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            // Only the IphoneX category responds to orientation changes, which routes them to
            // OnDeviceOrientationChanged below.
            this._respondToOrientation = deviceCategory == DeviceCategory.IphoneX;
        }

        private void SetBackButtonText(bool viewOnly)
        {
            if (viewOnly)
            {
                _backButtonText.text = _backButtonViewOnlyString;
            }
            else
            {
                _backButtonText.text = _backButtonString;
            }
        }

        public void SetUIHidden(bool value)
        {
            _hideUI = value;
            // Persisted immediately so the next Start reads the same value.
            PlayerPrefs.SetInt("hideARUI", value ? 1 : 0);
        }

        public void FadeActiveJigCanvas(float value, float duration)
        {
            if (_hideUI)
            {
                return;
            }
            // Killing first stops an earlier fade from fighting this one. Interactable changes at
            // once, so a fade towards 0 blocks input from its first frame.
            DOTween.Kill(_activeJigCanvasGroup);
            _activeJigCanvasGroup.interactable = value > 0;
            _activeJigCanvasGroup.DOFade(value, duration);
        }

        public void FadeStageInstructionsCanvas(float value, float duration)
        {
            if (_hideUI)
            {
                return;
            }

            // Same pattern as FadeActiveJigCanvas; TryActivateViewerUpgradePopup uses it to hide
            // the instructions while its popup is open.
            DOTween.Kill(_stageInstructionsCanvasGroup);
            _stageInstructionsCanvasGroup.interactable = value > 0;
            _stageInstructionsCanvasGroup.DOFade(value, duration);
        }

        private void AnimateBackButton()
        {
            // Tweens only the width to the closed size over 0.3 seconds, after waiting
            // _backButtonDisplayDuration; the height stays as it is.
            _backButtonRect.DOSizeDelta(new Vector2(_backButtonClosedSize, _backButtonRect.sizeDelta.y), 0.3f).SetEase(_buttonAnimationCurve).SetDelay(_backButtonDisplayDuration);
        }

        public void ShowScalePanel(float scale)
        {
            // The readout is suppressed while recording and while the notification is visible, so
            // it never overlaps either of them.
            if (_videoRecorder.IsRecording || _arNotificationController.isActiveAndEnabled)
            {
                return;
            }
            DOTween.Kill(_scaleCanvasGroup);
            // Shown as a percentage of the jig's GlobalScale. For example, scale 0.5 with
            // GlobalScale 0.25 gives 0.5 / 0.25 * 100 = 200, so the label reads "200%".
            _scaleLabel.text = $"{Mathf.RoundToInt(scale / DataManager.JigMetaData.GlobalScale * 100)}%";

            // The readout appears fully at once and starts fading after 2 seconds. Repeated calls
            // kill that fade first, so the readout stays up while the scale keeps changing.
            _scaleCanvasGroup.alpha = 1;
            // if the scale is the original scale, animate to light up the canvas group
            if (Mathf.Approximately(scale, DataManager.JigMetaData.GlobalScale))
            {
                // Fires only when the scale returns to the original value, giving a small pulse as
                // feedback.
                DOTween.Kill(_scaleCanvasGroup.transform);
                var _originalScale = _scaleCanvasGroup.transform.localScale;
                // The punch adds 0.1 on each axis for 0.15 seconds. OnKill restores the scale
                // captured just before, so a punch cut short by the Kill above does not leave the
                // readout enlarged.
                _scaleCanvasGroup.transform.DOPunchScale(new Vector3(0.1f, 0.1f, 0.1f), 0.15f, 1, 0.5f).OnKill(() =>
                {
                    _scaleCanvasGroup.transform.localScale = _originalScale;
                });
            }
            _scaleCanvasGroup.DOFade(0f, 0.3f).SetDelay(2f);
        }

        private void ResetScalePanel()
        {
            // The readout is hidden instantly, with no fade.
            DOTween.Kill(_scaleCanvasGroup);
            _scaleCanvasGroup.alpha = 0;
        }

        public void UpdateStageCounter()
        {
            if (!JigSingleton<StageManager>.Instance.HasStage)
            {
                return;
            }

            // The stage index is zero-based, so index 2 of 5 stages displays "3 of 5". With no
            // stage the label keeps its previous text.
            _stageCountLabel.text = $"{JigSingleton<StageManager>.Instance.CurrentStageIndex + 1} of {JigSingleton<StageManager>.Instance.StageCount}";

        }

        public void UpdateStageInstructions()
        {
            if (JigSingleton<StageManager>.Instance == null)
            {
                return;
            }
            if (JigSingleton<StageManager>.Instance.HasStage)
            {
                // Vector2.one scrolls the instructions back to the top before the new text is set,
                // so each stage starts reading from the beginning.
                _stageInstructionsScrollRect.normalizedPosition = Vector2.one;
                _stageInstructionsLabel.text = JigSingleton<StageManager>.Instance.CurrentStage.StageInstructions;
            }
            else
            {
                _stageInstructionsLabel.text = string.Empty;
            }
            // The whole instructions layout is hidden whenever the text ends up empty, whether
            // there is no stage or the stage has no instructions.
            _stageInstructionsLabelLayout.SetActive(!string.IsNullOrEmpty(_stageInstructionsLabel.text));
        }

        private void SetUIForRecording(bool isRecording)
        {
            if (JigSingleton<GameManager>.Instance == null)
            {
                return;
            }
            if (isRecording)
            {
                // Starting a recording hides the scale readout immediately; ShowScalePanel also
                // refuses to show it while recording.
                ResetScalePanel();
            }
            // The back button is hidden for the whole recording and shown again when recording
            // ends or the panel is disabled.
            _backButtonRect.gameObject.SetActive(!isRecording);
        }
        public void SetViewingModeUI(ARManager.ViewingMode mode)
        {
            // AR mode uses the AR sprite, the normal tint and the off background, and the
            // reposition panel is available. Flat mode swaps all of these and hides the reposition
            // panel. Other modes change nothing.
            if (mode == ARManager.ViewingMode.AR)
            {
                _viewingModeImage.sprite = _arModeSprite;
                _viewingModeImage.color = _normalColor;
                // Button.colors is a struct, so it is copied, edited and assigned back; editing it
                // in place would not reach the button.
                var colors = _viewingModeButton.colors;
                colors.normalColor = _presentButtonBackgroundOffColor;
                colors.selectedColor = _presentButtonBackgroundOffColor;
                _viewingModeButton.colors = colors;
                _repositionPanelController.gameObject.SetActive(true);

            }
            else if (mode == ARManager.ViewingMode.Flat)
            {
                _viewingModeImage.sprite = _flatModeSprite;
                _viewingModeImage.color = _presentingColor;
                var colors = _viewingModeButton.colors;
                colors.normalColor = _presentButtonBackgroundOnColor;
                colors.selectedColor = _presentButtonBackgroundOnColor;
                _viewingModeButton.colors = colors;
                _repositionPanelController.gameObject.SetActive(false);
            }
        }

        public void FadeOutActiveCanvas()
        {
            // Closes the options list instantly before fading, so the buttons are back in their
            // collapsed positions.
            SetOptionsPanel(false, false);
            // OnJigPlaced moves this button into the options group. Moving it back to the panel
            // root at the corner inset keeps it out of that group from here on.
            _viewingModeButton.transform.SetParent(this.transform);
            _viewingModeButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(-_borderSpacing, -_borderSpacing);
            _activeJigCanvasGroup.interactable = false;
            _activeJigCanvasGroup.DOFade(0f, 0.3f);
            _repositionPanelController.Interactable = false;
            _repositionPanelController.Fade(0f, 0.3f);
        }

        private void SetRecordButtonActive(bool active)
        {
            // The record button stays hidden in the offline demo and on desktop, whatever value of
            // active is passed.
            _recordButton.gameObject.SetActive(!JigSingleton<ServerManager>.Instance.IsOfflineDemo && active && !JigSingleton<GameManager>.Instance.IsDesktop);
        }

        private void SetOptionsPanel(bool isOn, bool doTransition)
        {
            // Check if Managers are not yet initialized
            if (JigSingleton<DataManager>.Instance == null)
            {
                return;
            }

            // The order of these rects decides the stacking order when the list expands.
            var buttonRects = _arOptionsCanvasGroup.gameObject.GetComponentsInChildrenOnly<RectTransform>();

            // The steps panel is hidden while the options are open. It is always hidden when the
            // scene's UI settings hide step controls.
            _stepsPanel.SetActive(!isOn && !JigSingleton<DataManager>.Instance.JigData.JigSceneData.UISettings.StepControlsHidden);

            var allowJigExplode = JigSingleton<DataManager>.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode;
            // The explode toggle is shown only when the jig's playback data allows exploding.
            _explodeJigToggleButton.gameObject.SetActive(allowJigExplode);

            if (isOn)
            {
                if (allowJigExplode)
                {
                    // Update UI in case a button activated it during playback
                    _explodeJigToggleButton.IsOn = JigSingleton<ElementManager>.Instance.IsJigExploded;
                    ShowExplodeJigSlider(_explodeJigToggleButton.IsOn);
                }
                _arOptionsCanvasGroup.DOFade(1f, 0.3f);
                if (doTransition)
                {

                    for (int i = 0; i < buttonRects.Count; i++)
                    {
                        // Button i moves down by (i + 1) times its height plus spacing. With a
                        // height of 60 and spacing of 10, button 0 ends at -70 and button 1 at
                        // -140, so the buttons stack below the toggle.
                        buttonRects[i].DOAnchorPosY(-buttonRects[i].rect.height * (i + 1) - _optionButtonsSpacing * (i + 1), 0.3f);
                    }
                }
                else
                {
                    for (int i = 0; i < buttonRects.Count; i++)
                    {
                        // Same positions as the tweened branch, applied instantly; OnEnable and
                        // FadeOutActiveCanvas use this path.
                        buttonRects[i].anchoredPosition = new Vector2(buttonRects[i].anchoredPosition.x, -buttonRects[i].rect.height * (i + 1) - _optionButtonsSpacing * (i + 1));
                    }
                }
            }
            else
            {
                // Closing always hides the explode slider.
                ShowExplodeJigSlider(false);
                // The explode toggle is switched off with notification only when the slider is at
                // or below zero, so a jig left partly exploded keeps its toggle on.
                if (_explodeJigSlider.value <= 0)
                {
                    _explodeJigToggleButton.SetIsOnWithNotify(false);
                }
                // Keeps the options toggle in step when closing is requested from code rather than
                // by the toggle itself.
                _optionsToggleButton.IsOn = false;
                _arOptionsCanvasGroup.DOFade(0f, 0.3f);
                if (doTransition)
                {
                    for (int i = 0; i < buttonRects.Count; i++)
                    {
                        // Collapsing returns every button to y = 0, stacked under the toggle.
                        buttonRects[i].DOAnchorPosY(0f, 0.3f);
                    }
                }
                else
                {
                    for (int i = 0; i < buttonRects.Count; i++)
                    {
                        buttonRects[i].anchoredPosition = new Vector2(buttonRects[i].anchoredPosition.x, 0f);
                    }
                }
                _repositionPanelController.Hide();
            }
        }

        public void OnNextButtonClicked()
        {
            // Ignores calls while the button is hidden or disabled.
            if (!_nextButton.isActiveAndEnabled)
            {
                return;
            }
            // The progress bar and explode state are reset before the stage advances, so the
            // stage-change handlers start from a clean state.
            ClearAutoplayProgressBar();
            ResetExplodeJigAndUI();
            JigSingleton<StageManager>.Instance.SetCurrentStageToNext(true);
        }

        public void OnPreviousButtonClicked()
        {
            if (!_previousButton.isActiveAndEnabled)
            {
                return;
            }
            ClearAutoplayProgressBar();
            ResetExplodeJigAndUI();
            JigSingleton<StageManager>.Instance.SetCurrentStageToPrevious(true);
            // Going back also stops any running autoplay; going forward leaves it running.
            ResetAutoplay();
        }

        public void OnViewingModeButtonClicked()
        {
            ResetExplodeJigAndUI();
            // Toggles between AR and Flat. Switching to Flat collapses the options with animation;
            // switching to AR collapses them instantly.
            if (JigSingleton<ARManager>.Instance.CurrentMode == ARManager.ViewingMode.AR)
            {
                JigSingleton<ARManager>.Instance.SetViewingMode(ARManager.ViewingMode.Flat, true);
                SetOptionsPanel(false, true);
                JigAnalytics.ViewingModeButtonClicked("Flat");
            }
            else if (JigSingleton<ARManager>.Instance.CurrentMode == ARManager.ViewingMode.Flat)
            {
                JigSingleton<ARManager>.Instance.SetViewingMode(ARManager.ViewingMode.AR, true);
                SetOptionsPanel(false, false);
                JigAnalytics.ViewingModeButtonClicked("AR");
            }
        }

        public void OnBackButtonClicked()
        {
            // The back button does nothing during the tutorial.
            if (JigSingleton<UIController>.Instance.TutoController.IsTutorial)
            {
                return;
            }
            // Input is blocked at once so a second tap during the 0.3-second fade cannot run this
            // again.
            _backButton.interactable = false;
            _activeJigCanvasGroup.interactable = false;
            // The example jig is exited only after the fade completes, so the panel is invisible
            // before it closes.
            _activeJigCanvasGroup.DOFade(0f, 0.3f).OnComplete(() =>
            {
                if (JigSingleton<GameManager>.Instance.IsViewingExampleJig)
                {
                    JigSingleton<UIController>.Instance.MainCanvasController.OnboardingPanelController.ExitExampleJig();
                }
            });
            _repositionPanelController.Interactable = false;
            _repositionPanelController.Fade(0f, 0.3f);
            ResetAutoplay();
            // Running tweens are completed first, then the stage ribbon is synced to the current
            // stage, and then ViewInAR is called with an empty string.
            JigSingleton<GameManager>.Instance.CompleteAllTweens();
            JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.SelectStage(JigSingleton<StageManager>.Instance.CurrentStageIndex);
            JigSingleton<ARManager>.Instance.ViewInAR(String.Empty);
            ResetExplodeJigAndUI();
        }

        /// <summary>
        /// The options toggle always opens and closes the list with animation.
        /// </summary>
        public void OnOptionsToggleValueChanged(bool value)
        {
            SetOptionsPanel(value, true);
        }

        public void OnCaptureButtonDown()
        {
            // Recording lasts for as long as the capture button is held; OnCaptureButtonUp stops
            // it.
            _videoRecorder.StartRecording();
            // hide hints after first use
            if (JigSingleton<HintManager>.Instance != null)
            {
                // Using capture also hides the "reposition" and "present" hints.
                JigSingleton<HintManager>.Instance.Hide("reposition", false);
                JigSingleton<HintManager>.Instance.Hide("present", false);
            }
        }

        public void OnCaptureButtonUp()
        {
            _videoRecorder.StopRecording();
        }

        public void OnLabelsToggleValueChanged(bool on)
        {
            // Turning the toggle on reveals hidden labels; turning it off hides every label,
            // passing false.
            if (on)
            {
                JigSingleton<UIController>.Instance.DescriptionCanvasController.ShowHiddenLabels();
            }
            else
            {
                JigSingleton<UIController>.Instance.DescriptionCanvasController.HideAllLabels(false);
            }
        }

        public void OnResetScaleButtonClicked()
        {
            JigSingleton<ARManager>.Instance.ResetScale();
            // The scale is reset first, then the explode state is reset with transition enabled.
            ResetExplodeJigAndUI(true);
        }

        public void OnOpenInAVPButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.OpenInAvpPopupController.Show();
            JigAnalytics.ViewInVisionProButtonClicked("viewer");
        }

        #region Explode Jig

        private void ResetExplodeJigAndUI(bool transition = false)
        {
            // Resets the jig in ElementManager, switches the toggle off and hides the slider. Most
            // callers pass no argument, so no transition is used.
            JigSingleton<ElementManager>.Instance.ResetExplodedJig(transition);
            _explodeJigToggleButton.IsOn = false;
            ShowExplodeJigSlider(false);
        }

        private void ShowExplodeJigSlider(bool state)
        {
            // Showing the slider closes the reposition panel if it is open;
            // OnRepositionPanelControllerShowStateUpdateEvent is the counterpart that resets
            // explode when that panel opens.
            DOTween.Kill(_explodeJigSliderCanvasGroup);
            if (state && _repositionPanelController.IsOn)
            {
                _repositionPanelController.Hide(true);
            }
            // Interactable changes only when the fade completes, so the slider becomes usable
            // after 0.3 seconds. A fade killed by a later call leaves the previous interactable
            // state in place.
            _explodeJigSliderCanvasGroup.DOFade(state ? 1f : 0f, 0.3f).OnComplete(() =>
            {
                _explodeJigSliderCanvasGroup.interactable = state;
            });
        }

        public void OnExplodeJigToggleValueChanged(bool isOn)
        {
            JigSingleton<ElementManager>.Instance.ToggleExplodeJigs(isOn);
            ShowExplodeJigSlider(isOn);
        }

        public void OnExplodeJigRatioValueChanged(float value)
        {
            // Forwards the slider value with a second argument of 0.
            JigSingleton<ElementManager>.Instance.SetJigExplodeRatio(value, 0f);
        }

        public void OnMaxExplodeRatioValueChanged(string value)
        {
            // Text that does not parse is ignored, and the current maximum stays unchanged.
            if (StringExtensions.TryParseFloatInput(value, out float newValue))
            {
                JigSingleton<ElementManager>.Instance.MaxExplodeValue = newValue;
            }
        }
        #endregion

        #region Stage Audio
        private void SetSoundButton(SoundButtonState state)
        {
            // Off returns early, so the icons keep their last state while everything is hidden.
            if (state == SoundButtonState.Off)
            {
                _soundErrorButton.gameObject.SetActive(false);
                _soundButton.gameObject.SetActive(false);
                _playSoundButton.gameObject.SetActive(false);
                return;
            }

            _soundErrorButton.gameObject.SetActive(state == SoundButtonState.Error);
            _soundButton.gameObject.SetActive(state != SoundButtonState.Error && state != SoundButtonState.Ended);
            _playSoundButton.gameObject.SetActive(state == SoundButtonState.Ended);

            // The icons are updated only when the main button is visible: Pause shows the off icon
            // and Playing shows the on icon.
            if (_soundButton.gameObject.activeSelf)
            {
                _soundOffIcon.SetActive(state == SoundButtonState.Pause);
                _soundOnIcon.SetActive(state == SoundButtonState.Playing);
            }
        }

        private void TryPlayStageSound()
        {
            // Nothing happens when there is no current stage or the stage has no sound, and the
            // button state is not changed either.
            if (JigSingleton<StageManager>.Instance.CurrentStage == null || !JigSingleton<StageManager>.Instance.CurrentStage.HasSound)
            {
                return;
            }
            // The result callback stores the error text and then switches to Error or Playing. The
            // second callback switches to Ended, which shows the replay button.
            JigSingleton<SoundManager>.Instance.PlayStageSound(JigSingleton<StageManager>.Instance.CurrentStage?.StageSound?.GetUrl(), result =>
            {
                _soundErrorMessage = result.Error;
                if (!string.IsNullOrEmpty(result.Error))
                {
                    SetSoundButton(SoundButtonState.Error);
                }
                else
                {
                    SetSoundButton(SoundButtonState.Playing);
                }
            }, () => SetSoundButton(SoundButtonState.Ended));
        }
        #endregion

        #region Autoplay

        private void DoAutoplay()
        {
            StepTransitionHost transitionHost = JigSingleton<StageManager>.Instance.TransitionHost;
            // Playback is started only when none is running, so repeated placement or transition
            // events do not restart it.
            if (!transitionHost.IsPlaying)
            {
                ResetAutoplay();
                transitionHost.StartPlayback();
            }
        }

        private void ClearAutoplayProgressBar()
        {
            // The running fill tween is killed before zeroing, otherwise it would keep filling
            // after the reset.
            DOTween.Kill(_stepDurationImage);
            _stepDurationImage.fillAmount = 0;
        }

        private void UpdateAutoplayProgressBar(TransitionData transition)
        {
            // Clearing first means every playback start or continue restarts the bar from empty.
            ClearAutoplayProgressBar();

            if (transition == null)
            {
                return;
            }

            // No time means manual playback. This should be consistent across platforms (iOS, Web, and Jiggy).
            if (transition.Trigger == "manual")
            {
                return;
            }

            // Only an "autoplay" trigger fills the bar; any other trigger yields 0 and stays
            // empty. For example, DelayBeforeNext = 5 fills the bar linearly over 5 seconds.
            float duration = transition.Trigger == "autoplay" ? transition.DelayBeforeNext : 0f;

            if (duration > 0f)
            {
                _stepDurationImage.DOFillAmount(1f, duration).SetEase(Ease.Linear);
            }
        }

        private void ResetAutoplay()
        {
            // Checks both the manager and the playing state, so this is safe to call during enable
            // and teardown.
            if (JigSingleton<StageManager>.Instance != null && JigSingleton<StageManager>.Instance.TransitionHost.IsPlaying)
            {
                JigSingleton<StageManager>.Instance.TransitionHost.StopPlayback();
            }
        }
        #endregion

        #region AR Notification
        private void TryShowARNotificationPanel()
        {
            // Each guard returns early: when GameManager.AnyIPhone() is true, when the
            // notification was already seen, when logged in, or when viewing the example jig. Only
            // the last stage proceeds.
            if (JigSingleton<GameManager>.Instance.AnyIPhone())
            {
                return;
            }

            if (_arNotificationSeen)
            {
                return;
            }

            if (Security.IsLoggedIn())
            {
                return;
            }
            
            if (JigSingleton<GameManager>.Instance.IsViewingExampleJig)
            {
                return;
            }

            if (JigSingleton<StageManager>.Instance.CurrentStageIndex == (JigSingleton<StageManager>.Instance.StageCount - 1))
            {
                // Marked seen before the delay starts, so further stage changes during the wait
                // cannot queue a second show.
                _arNotificationSeen = true;
                _arNotificationDelaySequence = DOTween.Sequence();
                // PrependInterval puts the wait before the callback, so the notification appears
                // _arNotificationShowDelay seconds later (3 by default). The scale readout is
                // hidden first and stays suppressed while the notification is active.
                _arNotificationDelaySequence.AppendCallback(() =>
                {
                    ResetScalePanel();
                    _arNotificationController.Show();
                }).PrependInterval(_arNotificationShowDelay);
            }
        }

        #endregion

        #region Event callbacks
        public void OnSoundButtonClicked()
        {
            // Toggles mute. When muted, the button shows Pause and the sound stops; when unmuted,
            // it shows Playing and the stage sound is requested again.
            JigSingleton<SoundManager>.Instance.StageAudioSource.mute = !JigSingleton<SoundManager>.Instance.StageAudioSource.mute;
            SetSoundButton(JigSingleton<SoundManager>.Instance.StageAudioSource.mute ? SoundButtonState.Pause : SoundButtonState.Playing);
            if (JigSingleton<SoundManager>.Instance.StageAudioSource.mute)
            {
                JigSingleton<SoundManager>.Instance.StopStageSound();
            }
            else
            {
                TryPlayStageSound();
            }
        }

        public void OnPlaySoundButtonClicked()
        {
            // The replay button is hidden before playback is requested; the result callback then
            // sets Playing or Error.
            _playSoundButton.gameObject.SetActive(false);
            TryPlayStageSound();
        }

        public void OnSoundErrorButtonClicked()
        {
            // "Try again" sets Playing optimistically and retries; a failed retry switches back to
            // Error through the result callback.
            AlertManager.ShowNativeAlert("Oops", _soundErrorMessage, "Ok", null, "Try again", () =>
            {
                SetSoundButton(SoundButtonState.Playing);
                TryPlayStageSound();
            });
        }

        public void OnNextButtonPointerDown()
        {
            // Pressing next pauses both the bar tween and playback, so autoplay cannot advance
            // while the button is held.
            DOTween.Pause(_stepDurationImage);
            if (JigSingleton<StageManager>.Instance != null && JigSingleton<StageManager>.Instance.TransitionHost != null)
            {
                JigSingleton<StageManager>.Instance.TransitionHost.PausePlayback();
            }
        }

        public void OnNextButtonPointerUp()
        {
            // On release, playback resumes. The bar resumes only if the host reports it is still
            // playing, so a stopped playback leaves the bar paused.
            var transitionHost = JigSingleton<StageManager>.Instance != null ? JigSingleton<StageManager>.Instance.TransitionHost : null;
            if (transitionHost != null)
            {
                transitionHost.ResumePlayback();
            }
            if (transitionHost != null && transitionHost.IsPlaying)
            {
                DOTween.Play(_stepDurationImage);
            }
        }

        public void OnShareButtonClicked()
        {
            // Opens the share panel for the current jig's metadata and logs the share with its id
            // and visibility.
            JigSingleton<UIController>.Instance.MainCanvasController.SharingPanelController.Show(DataManager.JigMetaData, SharingPanelController.PanelType.Share);
            JigAnalytics.LogShareButtonClicked(DataManager.JigMetaData.Id, DataManager.JigMetaData.ProjectVisibility, "ARUIPanel");
        }
        #endregion

        #region IPHONEX
        protected override void OnDeviceOrientationChanged(bool isLandScapeLeft)
        {
            // Only IPhoneX adjusts. The pivot x is set to 0 and the width is reduced by the right
            // safe inset plus 15: an inset of 44 gives a sizeDelta.x of -59, and an inset of 0
            // gives 0.
            if (!JigSingleton<GameManager>.Instance.IPhoneX())
            {
                return;
            }
            Rect.pivot = new Vector2(0, Rect.pivot.y);
            float safeInsetRight = UIController.SafeInsetRight;
            Rect.sizeDelta = new Vector2(safeInsetRight > 0f ? -(safeInsetRight + 15) : 0f, Rect.sizeDelta.y);
        }
        #endregion

        protected override void OnEnable()
        {
            base.OnEnable();
            // Each listener here has a matching StopListening in OnDisable; adding one without the
            // other would leave duplicate or stale handlers.
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            EventManager.StartListening(Events.StageTransitionTweenFinished, OnStageTransitionTweenFinished);
            EventManager.StartListening(Events.JigPlaced, OnJigPlaced);
            EventManager.StartListening(Events.VideoRecordingStarted, OnVideoRecordingStarted);
            EventManager.StartListening(Events.VideoRecordingEnded, OnVideoRecordingEnded);

            var transitionHost = JigSingleton<StageManager>.Instance.TransitionHost;
            if (transitionHost != null)
            {
                // Starting and continuing playback restart the bar from the transition's data;
                // stopping empties it. OnDisable removes these same three handlers.
                transitionHost.PlaybackStarted += UpdateAutoplayProgressBar;
                transitionHost.PlaybackStopped += ClearAutoplayProgressBar;
                transitionHost.PlaybackContinued += UpdateAutoplayProgressBar;
            }
            // Stops leftover playback so autoplay begins only after placement, through DoAutoplay
            // in OnJigPlaced.
            ResetAutoplay();

            _lastCentreLockScale = JigSingleton<GameManager>.Instance.CentreLock.transform.localScale.x;

            _backButton.interactable = true;
            SetBackButtonText(JigSingleton<GameManager>.Instance.ViewOnly);
            // Placeholder state; OnJigPlaced and OnStageChanged set the real sound state.
            SetSoundButton(SoundButtonState.Playing);
            SetOptionsPanel(false, false);
            // The share button needs metadata that allows sharing, and it stays hidden in the
            // tutorial and for the example jig.
            _shareJigButton.gameObject.SetActive(DataManager.JigMetaData!=null && DataManager.JigMetaData.CanShareJig() && !JigSingleton<UIController>.Instance.TutoController.IsTutorial && !JigSingleton<GameManager>.Instance.IsViewingExampleJig);
            _viewingModeButton.transform.SetParent(this.transform);
            _viewingModeButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(-_borderSpacing, -_borderSpacing);
            // The viewing mode button is hidden in the tutorial and on desktop.
            _viewingModeButton.gameObject.SetActive(!JigSingleton<UIController>.Instance.TutoController.IsTutorial && !JigSingleton<GameManager>.Instance.IsDesktop);
            // The jig controls start invisible and inert until OnJigPlaced fades them in.
            _activeJigCanvasGroup.alpha = 0f;
            _globalCanvasGroup.alpha = 1;
            _activeJigCanvasGroup.interactable = false;
            _repositionPanelController.Hide();
            // The back button starts fully open; AnimateBackButton collapses it after placement.
            _backButtonRect.sizeDelta = new Vector2(_backButtonOpenSize, _backButtonRect.sizeDelta.y);
            UpdateStageCounter();
            UpdateStageInstructions();
            JigSingleton<SoundManager>.Instance.StopStageSound();
            // Opening the reposition panel resets the explode state; the subscription is removed
            // in OnDisable.
            _repositionPanelController.OnShowStateUpdateEvent += OnRepositionPanelControllerShowStateUpdateEvent;
            
            // show a popup if any of the actions on any step are feature-gated
            for (int i = 0; i < JigSingleton<StageManager>.Instance.StageCount; i++)
            {
                // Stages with no element map are skipped.
                if (JigSingleton<StageManager>.Instance.Stages[i].Elements is null) continue;
                foreach (var elementsValue in JigSingleton<StageManager>.Instance.Stages[i].Elements.Values)
                {
                    // A null Actions list counts as not gated because of the ?? false fallback.
                    if ((elementsValue.Actions?.Any(a => a.IsFeatureGatedForJigOwner)) ?? false)
                    {
                        var secondaryText = "";
                        PopupButton rightButton = null;

                        // Desktop and other devices get different wording and button labels, but
                        // both buttons open the same upgrade popup.
                        if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
                        {
                            secondaryText = "upgrade your plan to enable actions.";
                            rightButton = PopupButton.Primary("See pricing", () =>
                            {
                                JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
                            });
                        }
                        else
                        {
                            secondaryText = "learn how to enable actions.";
                            rightButton = PopupButton.Primary("Learn more", () =>
                            {
                                JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
                            });
                        }
                        
                        var popup = JigSingleton<UIManager>.Instance.PopupMedia;
                        popup.Configure("This Jig uses advanced features", $"Some actions are currently disabled for this Jig. If this Jig is yours, {secondaryText}", PopupType.Info, false, "Don't show this again");
                        popup.Show(rightButton);
                        
                        // Stops at the first gated action, so the popup appears at most once per
                        // enable. Because this return leaves OnEnable, any setup added after this
                        // loop would be skipped when the popup shows.
                        return;
                    }
                }
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // The tutorial controller stays off until OnJigPlaced enables it for the example jig.
            _jigExampleTutorialController.enabled = false;
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            EventManager.StopListening(Events.StageTransitionTweenFinished, OnStageTransitionTweenFinished);
            EventManager.StopListening(Events.JigPlaced, OnJigPlaced);
            EventManager.StopListening(Events.VideoRecordingStarted, OnVideoRecordingStarted);
            EventManager.StopListening(Events.VideoRecordingEnded, OnVideoRecordingEnded);

            // Checked for null because managers may already be gone during teardown.
            var stageManager = JigSingleton<StageManager>.Instance;
            if (stageManager != null)
            {
                var transitionHost = stageManager.TransitionHost;
                if (transitionHost != null)
                {
                    transitionHost.PlaybackStarted -= UpdateAutoplayProgressBar;
                    transitionHost.PlaybackStopped -= ClearAutoplayProgressBar;
                    transitionHost.PlaybackContinued -= UpdateAutoplayProgressBar;
                }
            }

            // Cancels a pending notification, hides it and resets the flag, so the next session
            // can show it again.
            _arNotificationDelaySequence?.Kill();
            _arNotificationController.gameObject.SetActive(false);
            _arNotificationSeen = false;

            ResetAutoplay();

            // Deselects the record button and restores the recording layout, which brings the back
            // button back.
            _recordButton.Deselect(true);
            SetUIForRecording(false);
            // Collapses the options instantly and hides the scale readout, so the next enable
            // starts closed.
            SetOptionsPanel(false, false);
            ResetScalePanel();
            if (JigSingleton<SoundManager>.Instance != null)
            {
                JigSingleton<SoundManager>.Instance.StopStageSound();

                // On iOS 13 muting the audiosource throws an exception when it becomes disabled on return to the AR main menu
                JigSingleton<SoundManager>.Instance.StageAudioSource.mute = false;
            }
            // Matches the subscription made in OnEnable.
            _repositionPanelController.OnShowStateUpdateEvent -= OnRepositionPanelControllerShowStateUpdateEvent;
            if (JigSingleton<UIController>.Instance != null)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.ViewerUpgradePopupController.Hide();
            }
            // Lets the upgrade popup appear again in the next session.
            _hasDismissedUpgradePopup = false;
        }

        private void OnStageTransitionTweenFinished(object arg0, object arg1)
        {
            // Every finished transition tween tries to start autoplay, which is a no-op while
            // playback is already running.
            DoAutoplay();
        }

        private void OnStageChanged(object arg0, object nextStageIndex)
        {
            // The explode state and labels are refreshed before any sound or popups.
            ResetExplodeJigAndUI();
            UpdateStageCounter();
            UpdateStageInstructions();
            ClearAutoplayProgressBar();
            TryShowARNotificationPanel();

            // A stage with sound follows the current mute state and plays only when unmuted and
            // the jig is already placed. A stage without sound stops playback and hides every
            // sound control.
            if (JigSingleton<StageManager>.Instance.CurrentStage != null && JigSingleton<StageManager>.Instance.CurrentStage.HasSound)
            {
                SetSoundButton(JigSingleton<SoundManager>.Instance.StageAudioSource.mute ? SoundButtonState.Pause : SoundButtonState.Playing);
                if (!JigSingleton<SoundManager>.Instance.StageAudioSource.mute && JigSingleton<ARManager>.Instance.IsJigPlaced)
                {
                    TryPlayStageSound();
                }
            }
            else
            {
                JigSingleton<SoundManager>.Instance.StopStageSound();
                SetSoundButton(SoundButtonState.Off);
            }

            // The event argument is converted with Convert.ToInt32, so a null argument becomes 0
            // and stays below the popup threshold.
            TryActivateViewerUpgradePopup(Convert.ToInt32(nextStageIndex));
        }

        private void OnJigPlaced(object sender, object data)
        {
            // The tutorial controller runs only for the example jig, and the share button is
            // hidden in that case.
            _jigExampleTutorialController.enabled = JigSingleton<GameManager>.Instance.IsViewingExampleJig;
            if (_jigExampleTutorialController.enabled)
            {
                _shareJigButton.gameObject.SetActive(false);
            }
            _stageCountLabel.gameObject.SetActive(true);
            _labelsToggleButton.gameObject.SetActive(true);
            _activeJigCanvasGroup.interactable = true;
            _repositionPanelController.Interactable = true;
            // Once the jig is placed, the viewing mode button becomes a child of the options
            // group; FadeOutActiveCanvas and OnEnable move it back.
            _viewingModeButton.transform.SetParent(_arOptionsCanvasGroup.transform);
            ClearAutoplayProgressBar();
            // The bar is cleared before autoplay starts, so the first transition fills it from
            // zero.
            DoAutoplay();
            TryShowARNotificationPanel();
            if (JigSingleton<StageManager>.Instance.CurrentStage != null && JigSingleton<StageManager>.Instance.CurrentStage.HasSound)
            {
                SetSoundButton(SoundButtonState.Playing);
                TryPlayStageSound();
            }
            else
            {
                SetSoundButton(SoundButtonState.Off);
            }
            // With hidden UI, the canvases fade to 0 instead of 1 but are still left interactable.
            if (!_hideUI)
            {
                _activeJigCanvasGroup.DOFade(1f, 0.3f);
                _globalCanvasGroup.DOFade(1f, 0.3f);
                _repositionPanelController.Fade(1f, 0.3f);
            }
            else
            {
                _activeJigCanvasGroup.DOFade(0f, 0.3f);
                _globalCanvasGroup.DOFade(0f, 0.3f);
                _repositionPanelController.Fade(0f, 0.3f);
            }

            var isTutorial = JigSingleton<UIController>.Instance.TutoController.IsTutorial;

            // The QR button is always hidden here. On desktop outside the tutorial the small QR
            // code appears immediately; otherwise it is hidden.
            _viewQRCodeButton.gameObject.SetActive(false);
            if (JigSingleton<GameManager>.Instance.IsDesktop && !isTutorial)
            {
                _smallQRCode.ShowImmediate();
            }
            else
            {
                _smallQRCode.gameObject.SetActive(false);
            }

            // The back button collapse and the record button happen only outside the tutorial and
            // the example jig; SetRecordButtonActive still applies its demo and desktop rules.
            if (!isTutorial && !JigSingleton<GameManager>.Instance.IsViewingExampleJig)
            {
                AnimateBackButton();
                SetRecordButtonActive(true);
            }
            else
            {
                SetRecordButtonActive(false);
            }
        }

        private void OnVideoRecordingEnded(object arg0, object arg1)
        {
            SetUIForRecording(false);
        }

        private void OnVideoRecordingStarted(object arg0, object arg1)
        {
            SetUIForRecording(true);
        }

        private void OnRepositionPanelControllerShowStateUpdateEvent(bool newState, bool transition)
        {
            // Only opening the reposition panel resets the explode state, with a transition;
            // closing it does nothing.
            if (newState)
            {
                ResetExplodeJigAndUI(true);
            }
        }

        /// <summary>
        /// Zero-based stage index from which the popup may appear: index 4 is displayed as "5 of
        /// N".
        /// </summary>
        private const int _stepCountBeforeShowingTeamUpgradeModal = 4;
        /// <summary>
        /// Set when the popup is dismissed so it stops reappearing on later stage changes;
        /// OnDisable clears it.
        /// </summary>
        bool _hasDismissedUpgradePopup;

        void TryActivateViewerUpgradePopup(int currentStage)
        {
            // All five conditions must hold: free tier, a jig owned by the user, at or past the
            // threshold, not dismissed this session, and the popup not already open.
            if (JigSingleton<AccountManager>.Instance.IsFreeTier &&
                JigSingleton<DataManager>.Instance.JigData.JigMetaData.IsOwnedByUser() &&
                currentStage >= _stepCountBeforeShowingTeamUpgradeModal &&
                !_hasDismissedUpgradePopup && 
                !JigSingleton<UIController>.Instance.MainCanvasController.ViewerUpgradePopupController.isActiveAndEnabled)
            {
                JigAnalytics.LogViewerEventUpgradePopupShown();
                
                // The stage instructions are hidden while the popup is open; the dismiss callback
                // fades them back in.
                FadeStageInstructionsCanvas(0f, 0.3f);
                
                var device = JigSingleton<GameManager>.Instance.CurrentDevice;
                var popupMessage = "";
                var buttonText = "";
                var webUrl = "";
                // Desktop and the listed mobile categories get their own text, label and link; any
                // other category leaves all three empty.
                if (device == DeviceCategory.Desktop)
                {
                    popupMessage = "Unlock premium features like web embedding, teams, and larger files.";
                    buttonText = "Upgrade";
                    webUrl = "https://links.example/e/in-app-upgrade-plan";
                }
                else if (device == DeviceCategory.Iphone || device == DeviceCategory.Ipad || device == DeviceCategory.IphoneX)
                {
                    popupMessage = "Embed your 3D content in websites with personalised branding.";
                    buttonText = "Learn more";
                    webUrl = "https://links.example/e/in-app-fg-embed";
                }
                
                // The first callback opens the upgrade popup on desktop or the link elsewhere,
                // then logs a click. The second marks the popup dismissed and restores the
                // instructions. The third logs the exit-button event.
                JigSingleton<UIController>.Instance.MainCanvasController.ViewerUpgradePopupController
                    .Show(popupMessage, buttonText, () =>
                    {
                        if (device == DeviceCategory.Desktop)
                        {
                            JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
                        }
                        else
                        {
                            OpenUrlWrapper.OpenUrl(webUrl);
                        }
                        
                        JigAnalytics.LogViewerEventPopupUpgradeClicked();
                        
                    }, () =>
                    {
                        _hasDismissedUpgradePopup = true;
                        FadeStageInstructionsCanvas(1f, 0.3f);
                    }, () =>
                    {
                        JigAnalytics.LogEventWithJigStepData("ViewerUpgradePopupExitButtonClicked");
                    });
            }
        }
    }
}
