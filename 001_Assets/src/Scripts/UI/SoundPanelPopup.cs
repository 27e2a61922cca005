/*
 * Confirmation popup for audio actions that switches its title, description and buttons between
 * three states. Show opens the panel, applies the state, and stores optional continue and cancel
 * callbacks. Each button runs its callback, if there is one, and then hides the popup. The
 * guidelines text reads the upload size limit from the account's file format config.
 */
using QuanoRen.Core.UI;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    public class SoundPanelPopup : PopupBase
    {
        public enum State
        {
            ExistingAudio,
            AudioCantPlay,
            AudioGuidelines
        }

        [Header("UI Components")]
        [SerializeField] private SimpleButton _cancelButton = null;
        [SerializeField] private SimpleButton _continueButton = null;
        [SerializeField] private TextMeshProUGUI _titleLabel = null;
        [SerializeField] private TextMeshProUGUI _descriptionLabel = null;

        private State _currentState;
        private System.Action _onContinue;
        private System.Action _onCancel;

        /// <summary>
        /// The callbacks are replaced on every call, so passing null clears a callback left from an
        /// earlier Show.
        /// </summary>
        public void Show(State state, System.Action onContinue = null, System.Action onCancel = null)
        {
            base.Show();
            SetState(state);
            
            _onContinue = onContinue;
            _onCancel = onCancel;
        }

        private void SetState(State newState)
        {
            _currentState = newState;
            
            // This must run before the state method. AudioCantPlay and AudioGuidelines hide
            // Cancel, and without the reset the button would stay hidden for a later
            // ExistingAudio.
            ResetUI();

            switch (_currentState)
            {
                case State.ExistingAudio:
                    ShowExistingAudioUI();
                    break;
                case State.AudioCantPlay:
                    ShowAudioCantPlayUI();
                    break;
                case State.AudioGuidelines:
                    ShowAudioGuidelinesUI();
                    break;
                default:
                    Debug.LogError("Unknown state: " + _currentState.ToString());
                    break;
            }
        }

        private void ShowExistingAudioUI()
        {
            _titleLabel.text = "Replace existing audio?";
            _descriptionLabel.text = "Generating voice-overs of your instructions will replace any existing uploaded audio, voice recordings or generated audio";
        }

        private void ShowAudioGuidelinesUI()
        {
            _cancelButton.gameObject.SetActive(false);
            _titleLabel.text = "Uploading audio guidelines";

            // A missing config or a null limit falls back to 20, which makes the text read
            // "maximum size of 20MB".
            long maxSoundUploadSizeMB = JigSingleton<AccountManager>.Instance.FileFormatConfig?.MaxSoundUploadSizeMB ?? 20;

            // The tags are TextMeshPro rich text: bold, underline and a link region around the
            // guideline text.
            _descriptionLabel.text = "We support <b>.mp3 .wav .m4a</b> and <b>.ogg</b> files with a maximum size of " +
                $"<b>{maxSoundUploadSizeMB}MB</b> per file. For more information, please check our " +
                "<u><link=https://www.vendor.example/tutorials/adding-audio>complete guidelines.</link></u>";
        }

        private void ShowAudioCantPlayUI()
        {
            _cancelButton.gameObject.SetActive(false);
            _titleLabel.text = "Audio couldn't play";
            // Cancel is hidden here, so Continue is the only way to close this state.
            _descriptionLabel.text = "Couldn't load the audio file, please try uploading again.\n" +
                "If the problem persists <u><link=https://link.vendor.example/e/contact-us>click here</link></u> to let us know.";
        }

        private void ResetUI()
        {
            _continueButton.gameObject.SetActive(true);
            _cancelButton.gameObject.SetActive(true);
        }

        public void OnContinueButtonClicked()
        {
            // Runs before Hide. With no callback stored, the button only closes the popup.
            _onContinue?.Invoke();
            
            Hide();
        }

        public void OnCancelButtonClicked()
        {
            // Same order as Continue. The stored callbacks are not cleared on hide but are
            // replaced on the next Show.
            _onCancel?.Invoke();
            
            Hide();
        }
    }
}
