using System.IO;
using QuanoRen.Core.FileImport;
using QuanoRen.Extensions;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuanoRen.Tests
{
    // The step's sound panel (issue 18), reached from the sign-in screen.
    public class SoundTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";
        const string Panel = "StageInstructionPanel_DESKTOP/SoundPanel/";

        static SoundPanelController OpenWorkspace(string user, System.Action atHome = null)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            atHome?.Invoke();
            TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            return Runner.FindObject("StageInstructionPanel_DESKTOP/SoundPanel").GetComponent<SoundPanelController>();
        }

        [Fact]
        public void RecordAVoiceOverUploadItAsTheStepsSoundPlayItThenRemoveIt()
        {
            SoundPanelController panel = OpenWorkspace("h15record");
            // The scene's stop button sits in the recording layout and calls OnStopRecordingButtonClicked (no field names it).
            var stop = new GameObject("StopRecordingButton");
            stop.transform.SetParent(panel.transform.Find("RecordingStateGroup"), false);
            stop.AddComponent<Button>().onClick.AddListener(panel.OnStopRecordingButtonClicked);

            string recording = TestPlayer.Run($"click {Panel}RecordButton", "frames 120", "screen");
            Assert.Equal(SoundPanelController.State.Recording, panel.CurrentState);
            Assert.Contains(Panel + "StopRecordingButtonLabel: 00:01", recording);

            // Two seconds of the microphone go up as a WAV; the pipeline's processed file becomes the step's sound.
            string uploaded = TestPlayer.Run($"click {Panel}RecordingStateGroup/StopRecordingButton", "frames 120", "screen");
            Assert.Contains("/sounds/v1/upload/v1/offline", uploaded);
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.Contains(Panel + "PlayButtonLabel: 00:01", uploaded);
            Assert.EndsWith(".wav", StageManager.Instance.CurrentStage.StageSound.GetUrl());

            // The scene's play toggle calls OnPlayPauseSoundToggleValueChanged, and its SoundManager's stage source is the AudioSource on
            // the manager's own object (PlayStageSound plays there): the label counts down, and at the end the panel is back to set.
            var manager = SoundManager.Instance;
            typeof(SoundManager).GetField("_stageAudioSource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(manager, manager.gameObject.GetComponent<AudioSource>() ?? manager.gameObject.AddComponent<AudioSource>());
            ((SimpleToggleV2)panel.transform.Find("PlaySoundToggle").GetComponent<Toggle>()).onValueChanged.AddListener(panel.OnPlayPauseSoundToggleValueChanged);
            string playing = TestPlayer.Run($"click {Panel}PlaySoundToggle", "frames 30", "screen");
            Assert.Equal(SoundPanelController.State.Playing, panel.CurrentState);
            Assert.True(SoundManager.Instance.StageAudioSource.isPlaying);
            Assert.Contains(Panel + "PlayButtonLabel: 00:01", playing);
            TestPlayer.Run("frames 120");
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);

            TestPlayer.Run($"click {Panel}RemoveSoundButton", "frames 10");
            Assert.Equal(SoundPanelController.State.Default, panel.CurrentState);
            Assert.Null(StageManager.Instance.CurrentStage.StageSound);
        }

        [Fact]
        public void ImportASoundFileAfterTheUploadGuidelines()
        {
            SoundPanelController panel = OpenWorkspace("h15import");
            AudioClip tone = AudioClip.Create("tone", 44100 * 3, 1, 44100, false);
            tone.SetData(new float[44100 * 3], 0);
            string path = Path.Combine(Path.GetTempPath(), "h15-voice-over.wav");
            File.WriteAllBytes(path, tone.ToWav());
            FileImporter.PendingPicks.Enqueue(path);

            string guidelines = TestPlayer.Run($"click {Panel}AddSoundButton", "frames 30", "screen");
            Assert.Contains(Panel + "UtilityPopup/TitleLabel: Uploading audio guidelines", guidelines);
            Assert.Contains("maximum size of", guidelines);

            TestPlayer.Run($"click {Panel}UtilityPopup/ContinueButton", "frames 120");
            Assert.Equal(1, PlayerPrefs.GetInt("soundUploadGuidelinesViewed"));
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.EndsWith("h15-voice-over.wav", StageManager.Instance.CurrentStage.StageSound.GetUrl());
            Assert.Contains(Panel + "PlayButtonLabel: 00:03", TestPlayer.Run("screen"));
        }

        [Fact]
        public void AFileThatCannotBeImportedShowsWhyAndThePanelCanTryAgain()
        {
            SoundPanelController panel = OpenWorkspace("h15badfile");
            PlayerPrefs.SetInt("soundUploadGuidelinesViewed", 1);
            string notes = Path.Combine(Path.GetTempPath(), "h15-notes.txt"), voice = Path.Combine(Path.GetTempPath(), "h15-again.wav");
            File.WriteAllText(notes, "not a sound");
            AudioClip tone = AudioClip.Create("tone", 44100, 1, 44100, false);
            File.WriteAllBytes(voice, tone.ToWav());
            FileImporter.PendingPicks.Enqueue(notes);
            FileImporter.PendingPicks.Enqueue(voice);

            string refused = TestPlayer.Run($"click {Panel}AddSoundButton", "frames 30", "screen");
            Assert.Contains("Layer-Popups/Overlay/Container/Header/Title: Unsupported file", refused);
            Assert.Contains("Description: Files of type .txt cannot be imported here.", refused);
            Assert.Equal(SoundPanelController.State.Default, panel.CurrentState);

            // The panel is left ready: adding a sound again picks the next file, which uploads.
            TestPlayer.Run($"click {Panel}AddSoundButton", "frames 120");
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.EndsWith("h15-again.wav", StageManager.Instance.CurrentStage.StageSound.GetUrl());
        }

        [Fact]
        public void AIAudioIsOfferedOnceTheStepHasInstructionsWhereTheTeamsAIFeaturesAreOn()
        {
            SoundPanelController panel = OpenWorkspace("h15aiaudio");
            GameObject ai = panel.transform.Find("AiButton").gameObject;
            Assert.False(ai.activeSelf);
            Assert.True(AccountManager.Instance.IsAIFeaturesEnabled);

            TestPlayer.Run("type StageInstructionPanel_DESKTOP/InputField Tighten the four bolts", "frames 30");
            Assert.True(ai.activeSelf);
            Assert.True(ai.GetComponent<Toggle>().interactable);
        }

        [Fact]
        public void TheGuidelinesGiveTheMaximumSizeOfTheFileFormatConfigAndALargerFileIsRefused()
        {
            // The scene's upgrade driver (the contact tab's UpgradeDriver object) carries the plan panel, whose OnEnable loads the
            // server's configs, file formats among them; no field names the component, so the test puts it there.
            string loaded = "";
            SoundPanelController panel = OpenWorkspace("sound3limits", () =>
            {
                var contact = UIController.HomePanelController.ContactPanelController;
                var driver = (GameObject)typeof(ContactPanelController).GetField("UpgradeDriver", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(contact);
                driver.AddComponent<UpgradeDriverPanelController>();
                loaded = TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30");
            });
            Assert.Contains("/configs/v1", loaded);
            Assert.Equal(20, AccountManager.Instance.FileFormatConfig.MaxSoundUploadSizeMB);

            string big = Path.Combine(Path.GetTempPath(), "sound3-long.wav");
            using (var f = File.Create(big)) f.SetLength(21L * 1024 * 1024);
            FileImporter.PendingPicks.Enqueue(big);
            string guidelines = TestPlayer.Run($"click {Panel}AddSoundButton", "frames 30", "screen");
            Assert.Contains("maximum size of <b>20MB</b> per file", guidelines);

            string refused = TestPlayer.Run($"click {Panel}UtilityPopup/ContinueButton", "frames 30", "screen");
            Assert.Contains("Title: File too large", refused);
            Assert.Contains("Description: sound3-long.wav is larger than the 20 MB allowed.", refused);
            Assert.Equal(SoundPanelController.State.Default, panel.CurrentState);
        }
    }
}
