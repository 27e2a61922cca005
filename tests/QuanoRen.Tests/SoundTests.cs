using System.IO;
using System.Linq;
using QuanoRen.Extensions;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuanoRen.Tests
{
    // The step's sound panel, reached from the sign-in screen.
    public class SoundTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Panel = "StageInstructionPanel_DESKTOP/SoundPanel/";

        static SoundPanelController OpenWorkspace(string user)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            return Runner.FindObject("StageInstructionPanel_DESKTOP/SoundPanel").GetComponent<SoundPanelController>();
        }

        static string WriteTone(string name, int seconds)
        {
            AudioClip tone = AudioClip.Create("tone", 44100 * seconds, 1, 44100, false);
            tone.SetData(new float[44100 * seconds], 0);
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, tone.ToWav());
            return path;
        }

        [Fact]
        public void RecordAVoiceOverUploadItAsTheStepsSoundPlayItThenRemoveIt()
        {
            SoundPanelController panel = OpenWorkspace("h15record");
            string recording = TestPlayer.Run($"click {Panel}DefaultStateGroup/RecordButton", "frames 120", "screen");
            Assert.Equal(SoundPanelController.State.Recording, panel.CurrentState);
            Assert.Contains(Panel + "RecordingStateGroup/StopRecordingButton/StopRecordingButtonLabel: 00:01", recording);

            // Two seconds of the microphone go up as a WAV; the pipeline's processed file becomes the step's sound.
            string uploaded = TestPlayer.Run($"click {Panel}RecordingStateGroup/StopRecordingButton", "frames 120", "screen");
            Assert.Contains("/sounds/v1/upload/v1/offline", uploaded);
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.Contains(Panel + "SoundSetGroup/PlaySoundToggle/PlayButtonLabel: 00:01", uploaded);
            Assert.EndsWith(".wav", StageManager.Instance.CurrentStage.StageSound.GetUrl());

            // It plays on SoundManager's stage source; the label counts down, and at the end the panel is back to set.
            string playing = TestPlayer.Run($"click {Panel}SoundSetGroup/PlaySoundToggle", "frames 30", "screen");
            Assert.Equal(SoundPanelController.State.Playing, panel.CurrentState);
            Assert.True(SoundManager.Instance.StageAudioSource.isPlaying);
            Assert.Contains(Panel + "SoundSetGroup/PlaySoundToggle/PlayButtonLabel: 00:01", playing);
            TestPlayer.Run("frames 120");
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);

            TestPlayer.Run($"click {Panel}SoundSetGroup/RemoveSoundButton", "frames 10");
            Assert.Equal(SoundPanelController.State.Default, panel.CurrentState);
            Assert.Null(StageManager.Instance.CurrentStage.StageSound);
        }

        // Each state shows its own group: no time before a sound, and while recording only the recording's time, with
        // Record out of reach.
        [Fact]
        public void WhileRecordingOnlyItsTimeShowsAndRecordCannotBeClickedAgain()
        {
            OpenWorkspace("sound5states");
            Assert.DoesNotContain("00:00", TestPlayer.Run("screen"));
            string recording = TestPlayer.Run($"click {Panel}DefaultStateGroup/RecordButton", "frames 120", "screen", $"click {Panel}DefaultStateGroup/RecordButton");
            Assert.Contains(Panel + "RecordingStateGroup/StopRecordingButton/StopRecordingButtonLabel: 00:01", recording);
            Assert.DoesNotContain("PlayButtonLabel", recording);
            Assert.Contains($"Nothing to click named {Panel}DefaultStateGroup/RecordButton", recording);
        }

        // The first import shows the upload guidelines before the picker; a file past 20 MB is refused, and
        // the next pick, without the guidelines again, uploads.
        [Fact]
        public void ImportASoundFileAfterTheUploadGuidelinesWhereALargerFileIsRefused()
        {
            SoundPanelController panel = OpenWorkspace("h15import");
            string big = Path.Combine(Path.GetTempPath(), "sound3-long.wav");
            using (var f = File.Create(big)) f.SetLength(21L * 1024 * 1024);

            string guidelines = TestPlayer.Run($"pick {big}", $"click {Panel}DefaultStateGroup/AddSoundButton", "frames 30", "screen");
            Assert.Contains(Panel + "UtilityPopup/TitleLabel: Uploading audio guidelines", guidelines);
            string refused = TestPlayer.Run($"click {Panel}UtilityPopup/ContinueButton", "frames 30", "screen");
            Assert.Contains("Title: File too large", refused);
            Assert.Contains("Description: sound3-long.wav is larger than the 20 MB allowed.", refused);
            Assert.Equal(SoundPanelController.State.Default, panel.CurrentState);

            string uploaded = TestPlayer.Run($"pick {WriteTone("h15-voice-over.wav", 3)}", $"click {Panel}DefaultStateGroup/AddSoundButton", "frames 120", "screen");
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.EndsWith("h15-voice-over.wav", StageManager.Instance.CurrentStage.StageSound.GetUrl());
            Assert.Contains(Panel + "SoundSetGroup/PlaySoundToggle/PlayButtonLabel: 00:03", uploaded);
        }

        [Fact]
        public void AFileThatCannotBeImportedShowsWhyAndThePanelCanTryAgain()
        {
            SoundPanelController panel = OpenWorkspace("h15badfile");
            string notes = Path.Combine(Path.GetTempPath(), "h15-notes.txt");
            File.WriteAllText(notes, "not a sound");

            string refused = TestPlayer.Run($"pick {notes}", $"click {Panel}DefaultStateGroup/AddSoundButton", "frames 30", $"click {Panel}UtilityPopup/ContinueButton", "frames 30", "screen");
            Assert.Contains("Layer-Popups/Overlay/Container/Header/Title: Unsupported file", refused);
            Assert.Contains("Description: Files of type .txt cannot be imported here.", refused);
            Assert.Equal(SoundPanelController.State.Default, panel.CurrentState);

            // The panel is left ready: adding a sound again picks the next file, which uploads.
            TestPlayer.Run($"pick {WriteTone("h15-again.wav", 1)}", $"click {Panel}DefaultStateGroup/AddSoundButton", "frames 120");
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.EndsWith("h15-again.wav", StageManager.Instance.CurrentStage.StageSound.GetUrl());
        }

        // The AI button shows once the step has instructions (the team's AI features are on); its popover's generate button
        // asks the server for a narration and shows the downloaded MP3 as the step's clip, as long as its twelve words take to say.
        [Fact]
        public void AIAudioIsOfferedOnceTheStepHasInstructionsAndNarratesThemAsTheStepsClip()
        {
            SoundPanelController panel = OpenWorkspace("h15aiaudio");
            GameObject ai = panel.transform.Find("AiButton").gameObject;
            Assert.False(ai.activeSelf);
            Assert.True(AccountManager.Instance.IsAIFeaturesEnabled);

            TestPlayer.Run("type StageInstructionPanel_DESKTOP/InputField Tighten the four bolts on the cover plate in a cross pattern", "frames 30");
            Assert.True(ai.activeSelf);
            Assert.True(ai.GetComponent<Toggle>().interactable);

            string asked = TestPlayer.Run($"click {Panel}AiButton", "frames 30", $"click {Panel}PopoverMenu/GenerateAudioOnThisStepButton", "frames 30", "screen");
            Assert.Contains("/narration/v1", asked);
            Assert.Equal(SoundPanelController.State.SoundSet, panel.CurrentState);
            Assert.Contains(Panel + "SoundSetGroup/PlaySoundToggle/PlayButtonLabel: 00:04", asked);
        }

        [Fact]
        public void TheSpeakerToggleMutesAndUnmutesTheStepsSound()
        {
            OpenWorkspace("sound3speaker");
            TestPlayer.Run($"pick {WriteTone("sound3-speaker.wav", 3)}", $"click {Panel}DefaultStateGroup/AddSoundButton", "frames 30", $"click {Panel}UtilityPopup/ContinueButton", "frames 120",
                $"click {Panel}SoundSetGroup/PlaySoundToggle", "frames 40");
            AudioSource source = SoundManager.Instance.StageAudioSource;
            Assert.True(source.isPlaying);
            Assert.Equal(1f, source.volume);

            TestPlayer.Run("click MainCanvasController/SpeakerToggle", "frames 5");
            Assert.True(SoundManager.Instance.IsMuted);
            Assert.Equal(0f, source.volume);
            TestPlayer.Run("click MainCanvasController/SpeakerToggle", "frames 5");
            Assert.False(SoundManager.Instance.IsMuted);
            Assert.Equal(1f, source.volume);
        }

        [Fact]
        public void AVideoLinkOnAnElementShowsThePlaceholderThenItsFirstFrameFromThePoolAndIsRemoved()
        {
            TestPlayer.Start();
            string cube = Path.Combine(Path.GetTempPath(), "sound3video-cube.glb");
            File.WriteAllBytes(cube, EditingViewTests.CubeGlb());
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField sound3video@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click AddToggle", "frames 5", $"pick {cube}", "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120");
            // The imported model is selected; the properties panel's material library opens the tool bar's colour picker with its texture panel,
            // whose diffuse cell opens the upload popup, where a video link is typed.
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click MaterialLibraryButton", "frames 30", "click TexturePanelController/ImportDiffuseButton",
                "frames 30", "type LinkInputField https://videos.example/pump.mp4", "click UploadPopupPrefab(Clone)/OkButton", "frames 2");

            // While the pool's player prepares, the cube plays the placeholder clip; then it shows the pool player's first frame.
            var element = (QuanoRen.JigElements.RenderedElement)ElementManager.Instance.JigElements.First(e => e.CompareTag("element"));
            Assert.True(element.HasVideo);
            Assert.Same(VideoManager.Instance.VideoPlaceholderClip, element.GetComponent<UnityEngine.Video.VideoPlayer>().clip);
            string shown = TestPlayer.Run("frames 5", "screen");
            var player = VideoManager.Instance.GetComponent<UnityEngine.Video.VideoPlayer>();
            Assert.Equal("https://videos.example/pump.mp4", player.url);
            Assert.Null(element.GetComponent<UnityEngine.Video.VideoPlayer>());
            Assert.Same(player.texture, element.Renderer.material.mainTexture);
            Assert.NotNull(element.Video.GetJigAsset().Thumbnail);
            Assert.Contains("TexturePanelController/DiffuseNameLabel: <color=#3b3b3b>https://videos.example/pump.mp4", shown);

            // The diffuse cell's remove button takes the video off.
            string removed = TestPlayer.Run("click TexturePanelController/DiffuseRemoveButton", "frames 5", "screen");
            Assert.False(element.HasVideo);
            Assert.Contains("TexturePanelController/DiffuseNameLabel: No texture", removed);
        }
    }
}
