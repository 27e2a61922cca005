/*
 * Drives the sound panel of the current stage through five states: Default, Recording, Playing,
 * SoundSet and Error. SetState is the single switch point; it hides every layout group, resets the
 * labels, re-enables the buttons and then shows the layout for the new state. Recording, file
 * picking, playback and AI generation are handed to SoundManager, SoundUploadHandler and
 * AISoundGenerator. Those classes report back through callbacks wired in Awake, and those
 * callbacks end in SetState or DisplaySoundAssetForCurrentStage. Stage changes and jig unloading
 * arrive as events subscribed in OnEnable; both stop any audio and then rebuild the panel for
 * whichever stage is current.
 */
using System;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using QuanoRen.Core.FileImport;
using QuanoRen.Extensions;
using UnityEngine.Networking;

namespace QuanoRen.UI
{
    public class SoundPanelController : InterfaceElement
    {
        public enum State
        {
            Default = 0,
            Recording,
            Playing,
            SoundSet,
            Error
        }
        
        [Header("Buttons")]
        [SerializeField] private SimpleButton _recordButton;
        [SerializeField] private SimpleToggleV2 _playSoundToggle;
        [SerializeField] private SimpleToggleV2 _aiButton;
        [SerializeField] private SimpleButton _addSoundButton;
        [SerializeField] private SimpleButton _errorButton;
        [SerializeField] private SimpleButton _removeSoundButton;

        [Header("Custom labels")]
        [SerializeField] private TextMeshProUGUI _playButtonLabel;
        [SerializeField] private TextMeshProUGUI _stopRecordingButtonLabel;
        
        [Header("Extra popups and panels")]
        [SerializeField] private PopoverMenu _popoverMenu;
        [SerializeField] private SoundPanelPopup _utilityPopup;

        [Header("Main layouts")]
        [SerializeField] private GameObject _defaultStateGroup;
        [SerializeField] private GameObject _recordingStateGroup;
        [SerializeField] private GameObject _soundSetGroup;
        /// <summary>
        /// Layout shown in the Error state, reached when playback reports an error or when fetching
        /// the current stage's clip returns nothing.
        /// </summary>
        [SerializeField] private GameObject _errorStateGroup; //To match the design, when we are unable to download the wav file from our bucket

        [Header("Misc")]
        [SerializeField] private GameObject _aiButtonRaycastTarget;
        [SerializeField] string _aiButtonTooltipText = "Generate audio";
        [SerializeField] string _aiButtonOptOutTooltipText = "AI features are currently disabled for your team.";
        [SerializeField] private Tooltip _aiButtonTooltip;
        
        [Header("Debugging tools")]
        public bool ForceErrorOnFileImport;
        public bool ForceErrorOnPlaySound;
        public bool ForceErrorOnFetchingSoundForStage;
        public bool ForceUseBadUrl;
        /// <summary>
        /// Clip last loaded for the current stage. It is used only to drive the play toggle label,
        /// and it is cleared whenever the stage is refreshed or the jig unloads.
        /// </summary>
        private AudioClip _currentClip;
        /// <summary>
        /// Seconds since recording started. It is reset to zero when the Recording layout is shown
        /// and advanced each frame in Update.
        /// </summary>
        private float _recordingElapsedTime;

        private DG.Tweening.Core.TweenerCore<float, float,
            DG.Tweening.Plugins.Options.FloatOptions>
            _aiGenerationPanelTween;

        /// <summary>
        /// Assigned nowhere in the code shown.
        /// </summary>
        private bool _disableButtons;

        public SoundPanelPopup UtilityPopup => _utilityPopup;
        private SoundUploadHandler _uploadHandler;

        private AISoundGenerator _aiSoundGenerator;
        public State CurrentState => _currentState;

        public void Awake()
        {
            if (_utilityPopup == null)
            {
                Debug.LogError("SoundPanelPopup not found");
            }

            // The handler and the generator report progress only through these delegates, so every
            // state change they cause goes through SetState and the stale-stage check in
            // DisplaySoundAssetForCurrentStage. Passing _utilityPopup.Show as a method group
            // dereferences _utilityPopup here, right after the null check above.
            _uploadHandler = new(SetState, SetButtonsEnabled, DisplaySoundAssetForCurrentStage);
            _aiSoundGenerator = new(SetState, DisplaySoundAssetForCurrentStage, _utilityPopup.Show);
        }

        public void Start()
        {
            SetState(State.Default);
        }

        public void Update()
        {
            // Label refresh runs every frame. While playing it counts down the remaining time;
            // while recording it counts up, but it pauses once the recording starts uploading.
            if (CurrentState == State.Playing)
            {
                SetTimeRemainingOnPlayToggle();
            }
            else if (CurrentState == State.Recording && !_uploadHandler.IsRecordingUploading)
            {
                SetRecordingButtonLabel();
            }
            
            // Keeps the AI button's visibility in step with the live text of the instruction field
            // every frame. This can override the choice made from the saved stage instructions in
            // UpdateAIGenerationButtonVisibility.
            var stageInstructionPanelController = JigSingleton<UIController>.Instance.MainCanvasController.StageInstructionPanelController;
            if (stageInstructionPanelController != null)
            {
                var hasInstructions = !stageInstructionPanelController.InputField.text.IsNullOrEmpty();
                if (_aiButton.gameObject.activeSelf != hasInstructions)
                    _aiButton.gameObject.SetActive(hasInstructions);
            }
        }

        /// <summary>
        /// Sets the five regular controls to isEnabled together. The AI toggle follows isEnabled
        /// only when AI features are allowed, and its tooltip text changes to match.
        /// </summary>
        private void SetButtonsEnabled(bool isEnabled)
        {
            _recordButton.interactable = isEnabled;
            _playSoundToggle.interactable = isEnabled;
            _addSoundButton.interactable = isEnabled;
            _errorButton.interactable = isEnabled;
            _removeSoundButton.interactable = isEnabled;

            // Defaults to enabled when no AccountManager instance exists, so the AI toggle is not
            // forced off in that case.
            bool isAIEnabled = true;
            if (JigSingleton<AccountManager>.Instance != null)
            {
                isAIEnabled = JigSingleton<AccountManager>.Instance.IsAIFeaturesEnabled;
            }

            if (isAIEnabled)
            {
                // User and team own by user
                _aiButton.interactable = isEnabled;
                _aiButtonTooltip.SetText(_aiButtonTooltipText, "");
            }
            else
            {
                // Team not own by user and AI disabled for team
                _aiButton.interactable = false;
                _aiButtonTooltip.SetText(_aiButtonOptOutTooltipText,  "");
            }
        }
        
        private State _currentState;

        /// <summary>
        /// Stores the state before redrawing. Callbacks that check CurrentState, such as the
        /// playback-finished handler, therefore see the new value immediately.
        /// </summary>
        public void SetState(State newState)
        {
            _currentState = newState;
            // ResetUI re-enables every button. Any caller that needs the buttons disabled must
            // call SetButtonsEnabled(false) after SetState, as RefreshSoundForCurrentStage does.
            ResetUI();

            switch (_currentState)
            {
                case State.Default:
                // Values outside the enum fall back to the Default layout.
                default:
                    ShowDefaultUI();
                    break;
                case State.Recording:
                    ShowRecordingUI();
                    break;
                case State.Playing:
                    ShowPlayingUI();
                    break;
                case State.Error:
                    ShowErrorUI();
                    break;
                case State.SoundSet:
                    ShowSoundSetUI();
                    break;
            }
        }

        /// <summary>
        /// Returns the panel to a blank state: all four layout groups off, popover closed, play
        /// toggle off without firing its handler, both timers at "00:00", and buttons enabled.
        /// </summary>
        private void ResetUI()
        {
            _defaultStateGroup.SetActive(false);
            _recordingStateGroup.SetActive(false);
            _soundSetGroup.SetActive(false);
            _errorStateGroup.SetActive(false);
            _popoverMenu.SetVisible(false);
            // SetIsOnWithoutNotify avoids triggering OnPlayPauseSoundToggleValueChanged, which
            // would otherwise start or stop playback during a redraw.
            _playSoundToggle.SetIsOnWithoutNotify(false);
            _stopRecordingButtonLabel.text = "00:00";
            _playButtonLabel.text = "00:00";
            SetButtonsEnabled(true);
        }

        private void ShowDefaultUI()
        {
            _defaultStateGroup.SetActive(true);
            UpdateAIGenerationButtonVisibility();
        }

        private void ShowRecordingUI()
        {
            _recordingElapsedTime = 0;
            _recordingStateGroup.SetActive(true);
        }

        /// <summary>
        /// Playing reuses the SoundSet layout and only flips the toggle on. The countdown label is
        /// then filled in by Update.
        /// </summary>
        private void ShowPlayingUI()
        {
            _soundSetGroup.SetActive(true);
            _playSoundToggle.SetIsOnWithoutNotify(true);
        }
        
        private void ShowErrorUI()
        {
            _errorStateGroup.SetActive(true);
        }
        
        private void ShowSoundSetUI()
        {
            _soundSetGroup.SetActive(true);
            // If no clip is loaded yet, as during a fetch, the label keeps the "00:00" set by
            // ResetUI.
            SetClipLengthOnPlayToggle();
        }

        private void ShowImportErrorPopup(FileImportError importError)
        {
            var errorType = importError.ErrorType;
            // Because of the final inequality, this branch runs for every error type except
            // TENANT_STORAGE. Only TENANT_STORAGE reaches the helper popup in the else branch.
            if (errorType == FileImportErrorType.DEFAULT ||
                errorType == FileImportErrorType.COMMERCIAL ||
                errorType == FileImportErrorType.TENANT_CONTENT ||
                errorType != FileImportErrorType.TENANT_STORAGE)
            {
                JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.ShowPopup
                (
                    title: importError.Title,
                    description: importError.Message,
                    type: QuanoRen.UIToolkit.PopupType.None,
                    dismissable: true,
                    QuanoRen.UIToolkit.PopupButton.Cancel("Cancel", null, true),
                    QuanoRen.UIToolkit.PopupButton.Primary("Select new file", () => OpenSoundFilePicker(), true)
                );
            }
            else
            {
                PopupErrorHelper.CreateTenantStorageErrorPopup(importError, OpenSoundFilePicker);
            }
        }

        private void SetRecordingButtonLabel()
        {
            // Accumulates frame time. For example, after 75.4 s the label reads "01:15". The mm
            // format is the minutes component only, so 3725 s shows as "02:05".
            _recordingElapsedTime += Time.deltaTime;
            if (_stopRecordingButtonLabel != null)
            {
                TimeSpan timespan = TimeSpan.FromSeconds(_recordingElapsedTime);
                _stopRecordingButtonLabel.text = timespan.ToString(@"mm\:ss");
            }
        }

        private void SetTimeRemainingOnPlayToggle()
        {
            var source = JigSingleton<SoundManager>.Instance.StageAudioSource;
            if (source != null && _currentClip != null && _playButtonLabel != null)
            {
                // Remaining time is the playing clip's length minus the playhead, clamped at zero.
                // For example, 42.5 s − 10 s = 32.5 s, which shows as "00:32". The guard checks
                // _currentClip, not source.clip.
                float remainTime = Mathf.Max(0, source.clip.length - source.time);
                _playButtonLabel.text = TimeSpan.FromSeconds(remainTime).ToString(@"mm\:ss");
            }
        }

        private void SetClipLengthOnPlayToggle()
        {
            if (_currentClip != null && _playButtonLabel != null)
            {
                _playButtonLabel.text = TimeSpan.FromSeconds(_currentClip.length).ToString(@"mm\:ss");
            }
        }

        public void StartRecording()
        {
            // The first callback reports whether recording could start. The upload handler's
            // UploadFromRecording is passed to SoundManager as the second argument.
            JigSingleton<SoundManager>.Instance.StartRecording((success) =>
            {
                if (success)
                {
                    SetState(State.Recording);
                }
                else
                {
                    SetState(State.Default);
                    // The alert text differs by device: on desktop it asks for a microphone,
                    // elsewhere it mentions app permission.
                    if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
                    {
                        AlertManager.ShowNativeAlert(
                            title: "Oops",
                            message:
                            "Microphone not found.\nMake sure a microphone is enabled.");
                    }
                    else
                    {
                        AlertManager.ShowNativeAlert(
                            title: "Oops",
                            message:
                            "Microphone not found.\nMake sure you have given the app persmission to record.");
                    }
                }
            }, _uploadHandler.UploadFromRecording);
        }

        public AudioClip StopRecording()
        {
            // Returns whatever clip SoundManager produced. OnStopRecordingButtonClicked hands it
            // straight to the upload handler.
            return JigSingleton<SoundManager>.Instance.EndRecording();
        }

        public void CancelRecording()
        {
            JigSingleton<SoundManager>.Instance.CancelRecording();
        }

        private void OpenSoundFilePicker()
        {
            System.Action<FileImportResult> onResult = result =>
            {
                // An empty path means no file was chosen, so the panel simply returns to Default.
                if (string.IsNullOrEmpty(result.FilePath))
                {
                    SetState(State.Default);
                    return;
                }

                // The forced debug error is added only when the import has no real error, so a
                // genuine error message is never replaced.
                if (ForceErrorOnFileImport && result.Error == null)
                {
                    result.Error = new FileImportError("Debug error.");
                }

                if (result.IsSuccess && !ForceErrorOnFileImport)
                {
                    // On success no state is set here. The upload handler drives the panel from
                    // now on through the SetState and display callbacks given in Awake.
                    _uploadHandler.UploadFromFile(result.FilePath, ForceUseBadUrl);
                }
                else
                {
                    ShowImportErrorPopup(result.Error);
                    SetState(State.Default);
                }
            };
            var options = new FileImportOptions
            {
                FileTypes = new[] { FileType.SOUND },
                SoundMaxSize = FileImportSettings.SoundMaxSize
            };
            FileImporter.PickSingleFile(onResult, options);
        }

        public void PlayOrPause(bool shouldPlay)
        {
            if (shouldPlay)
            {
                // Both the current stage and its sound may be null, in which case a null URL is
                // passed. The first callback fires with the load result and picks Playing or
                // Error. The second fires when playback ends and returns to SoundSet, unless an
                // error is already showing.
                JigSingleton<SoundManager>.Instance.PlayStageSound(JigSingleton<StageManager>.Instance.CurrentStage
                        ?.StageSound?.GetUrl(), (result) =>
                    {
                        _currentClip = result.Clip;
                        // Either a non-empty error string or the debug flag routes to the Error
                        // layout. The clip is stored first regardless.
                        var errorOccurred = ForceErrorOnPlaySound || !String.IsNullOrEmpty(result.Error);
                        SetState(errorOccurred ? State.Error : State.Playing);
                    },
                    () =>
                    {
                        if (CurrentState != State.Error)
                        {
                            SetState(State.SoundSet);
                        }
                    });
            }
            else
            {
                JigSingleton<SoundManager>.Instance.StopStageSound();
            }
        }
        
        public void OnRecordButtonClicked()
        {
            StartRecording();
        }
        
        public void OnStopRecordingButtonClicked()
        {
            _uploadHandler.UploadFromRecording(StopRecording());
        }
        
        public void OnGenerateAudioOnThisStepButtonClicked()
        {
            _aiSoundGenerator.GenerateAudioForCurrentStage();
        }
        
        public void OnGenerateAudioOnAllStepsButtonClicked()
        {
            _aiSoundGenerator.GenerateAudioForAllStages();
        }

        private void DisplaySoundAssetForCurrentStage(AudioClip clip, string expectedStageUID)
        {
            // Fetches and uploads are asynchronous, so a result can arrive after the user has
            // moved to another stage. Results tagged with a different stage UID are dropped. When
            // both UIDs are null they compare equal and the result is applied.
            var currentStageUID = JigSingleton<StageManager>.Instance.CurrentStage?.UID;

            if (currentStageUID != expectedStageUID)
            {
                Debug.Log($"Ignoring stale audio callback for previous stage {expectedStageUID}.");
                return;
            }

            // A null clip, or the debug flag, falls through to the Error state.
            if (clip != null && !ForceErrorOnFetchingSoundForStage)
            {
                _currentClip = clip;
                SetState(State.SoundSet);
                return;
            }
            
            Debug.LogError($"Failed to get audio file for current stage: {JigSingleton<StageManager>.Instance.CurrentStage}");
            SetState(State.Error);
        }

        private void UpdateAIGenerationButtonVisibility()
        {
            // Bails out before touching the button when there is no stage manager or no current
            // stage.
            if (JigSingleton<StageManager>.Instance?.CurrentStage == null)
                return;
            var hasInstructions = !string.IsNullOrWhiteSpace(JigSingleton<StageManager>.Instance.CurrentStage.StageInstructions);
            _aiButton.gameObject.SetActive(hasInstructions);
        }

        public void OnErrorButtonClicked()
        {
            // Shows the explanation popup and at the same time clears the error layout back to
            // Default.
            _utilityPopup.Show(SoundPanelPopup.State.AudioCantPlay);
            SetState(State.Default);
        }

        public void OnAddSoundButtonClicked()
        {
            // The guidelines popup appears only while this PlayerPrefs flag is 0. The flag is set
            // to 1, and the picker opened, only from the popup's callback; a user who dismisses
            // the popup another way sees it again next time.
            if (PlayerPrefs.GetInt("soundUploadGuidelinesViewed", 0) == 0)
            {
                _utilityPopup.Show(SoundPanelPopup.State.AudioGuidelines, () =>
                {
                    PlayerPrefs.SetInt("soundUploadGuidelinesViewed", 1);
                    OpenSoundFilePicker();
                });
            }
            else
            {
                OpenSoundFilePicker();
            }
        }

        public void OnAIGenerationToggleValueChanged(bool value)
        {
            _popoverMenu.SetVisible(value);
        }
        
        public void OnRemoveSoundButtonClicked()
        {
            JigSingleton<SoundManager>.Instance.StopStageSound();
            // Playback is stopped before the sound reference is cleared. This clears only the
            // in-memory stage data; nothing is saved here.
            JigSingleton<StageManager>.Instance.CurrentStage.StageSound = null;
            SetState(State.Default);
        }

        public void OnPlayPauseSoundToggleValueChanged(bool value)
        {
            PlayOrPause(value);
        }
        
        private void OnStageChanged(object target, object stageIndex)
        {
            // Recording and playback both belong to the old stage, so both are stopped before the
            // new stage's sound is loaded.
            JigSingleton<SoundManager>.Instance.CancelRecording();
            JigSingleton<SoundManager>.Instance.StopStageSound();
            RefreshSoundForCurrentStage();
        }

        private void RefreshSoundForCurrentStage()
        {
            StageData currentStage;
            // If the current stage is null, we can't do anything
            if (JigSingleton<StageManager>.Instance == null || JigSingleton<StageManager>.Instance.CurrentStage == null)
            {
                SetState(State.Default);
                return;
            }
            
            if (JigSingleton<StageManager>.Instance.CurrentStage.HasSound)
            {
                // Clearing the clip first keeps a previous stage's length from showing. The
                // SoundSet layout is shown right away with the buttons locked; the fetch
                // callback's SetState re-enables them through ResetUI.
                _currentClip = null;
                SetState(State.SoundSet);
                SetButtonsEnabled(false);
                // The stage is captured now so the callback can tag its result with this stage's
                // UID for the stale check.
                currentStage = JigSingleton<StageManager>.Instance.CurrentStage;
                JigSingleton<SoundManager>.Instance.FetchAudioClip(currentStage.StageSound?.GetUrl(),
                    (clip) => { 
                        DisplaySoundAssetForCurrentStage(clip, currentStage?.UID); 
                    }
                );
            }
            else
            {
                SetState(State.Default);
            }
        }
        
        private void OnUnloadingJig(object arg0, object arg1)
        {
            CancelRecording();
            JigSingleton<SoundManager>.Instance.StopStageSound();
            SetState(State.Default);
            // The clip is cleared after SetState, so the Default redraw does not depend on it.
            _currentClip = null;
        }
        
        private void OnEnable()
        {
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);
            // Subscribes first, then builds the panel for whatever stage is current when the panel
            // becomes visible.
            RefreshSoundForCurrentStage();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // During teardown the SoundManager singleton may already be gone, so recording is
            // cancelled only if it still exists.
            if (JigSingleton<SoundManager>.Instance != null)
            {
                CancelRecording();
            }
                
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);
        }
    }
}
