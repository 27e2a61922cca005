using System.IO;
using System.Linq;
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
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Panel = "StageInstructionPanel_DESKTOP/SoundPanel/";

        static SoundPanelController OpenWorkspace(string user, System.Action atHome = null)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            atHome?.Invoke();
            TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            return Runner.FindObject("StageInstructionPanel_DESKTOP/SoundPanel").GetComponent<SoundPanelController>();
        }

        // The scene's play toggle calls OnPlayPauseSoundToggleValueChanged, and its SoundManager's stage source is the AudioSource on
        // the manager's own object (PlayStageSound plays there).
        static void WirePlayToggle(SoundPanelController panel)
        {
            var manager = SoundManager.Instance;
            typeof(SoundManager).GetField("_stageAudioSource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(manager, manager.gameObject.GetComponent<AudioSource>() ?? manager.gameObject.AddComponent<AudioSource>());
            ((SimpleToggleV2)panel.transform.Find("PlaySoundToggle").GetComponent<Toggle>()).onValueChanged.AddListener(panel.OnPlayPauseSoundToggleValueChanged);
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

            // The label counts down, and at the end the panel is back to set.
            WirePlayToggle(panel);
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
            Assert.True(AccountManager.Instance.FileFormatConfig.MaxSoundUploadSizeMB == 20, loaded);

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

        [Fact]
        public void TheSpeakerToggleMutesAndUnmutesTheStepsSound()
        {
            SoundPanelController panel = OpenWorkspace("sound3speaker");
            PlayerPrefs.SetInt("soundUploadGuidelinesViewed", 1);
            FileImporter.PendingPicks.Enqueue(WriteTone("sound3-speaker.wav", 3));
            WirePlayToggle(panel);
            TestPlayer.Run($"click {Panel}AddSoundButton", "frames 120", $"click {Panel}PlaySoundToggle", "frames 40");
            AudioSource source = SoundManager.Instance.StageAudioSource;
            Assert.True(source.isPlaying);
            Assert.Equal(1f, source.volume);

            // The speaker icon (a SoundToggleController on a button) is in no field; the scene holds it on (_isOn), as sound starts on.
            var speaker = new GameObject("SpeakerToggle");
            speaker.transform.SetParent(UIController.Instance.MainCanvasController.transform, false);
            speaker.AddComponent<Button>();
            var toggle = speaker.AddComponent<SoundToggleController>();
            typeof(QuanoRen.UI.JigToggleButton).GetField("_isOn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(toggle, true);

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
            PlayerPrefs.SetInt("gltfFormatPopupSeen", 1);
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField sound3video@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click AddToggle", "frames 5", $"pick {cube}", "click ImportCadItem", "frames 10", "click ContinueButton", "frames 120");
            // The imported model is selected; the properties panel's material library opens the tool bar's colour picker with its texture panel,
            // whose diffuse cell (in no field: the scene wires it) opens the upload popup, where a video link is typed.
            UIController.Instance.MainCanvasController.WorkspaceController.OnDisplayAdvancedToolPanelButtonClicked();
            TestPlayer.Run("frames 30", "click MaterialLibraryButton", "frames 30");
            var textures = UIController.Instance.MainCanvasController.ToolBarController.ColorPickerController.TexturePanelController;
            textures.OnImportDiffuseButtonClicked();
            TestPlayer.Run("frames 30", "type LinkInputField https://videos.example/pump.mp4", "click UploadPopupPrefab(Clone)/OkButton", "frames 2");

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

            // The diffuse cell's remove button (in no field either) takes the video off.
            textures.OnRemoveDiffuseButtonClicked();
            string removed = TestPlayer.Run("frames 5", "screen");
            Assert.False(element.HasVideo);
            Assert.Contains("TexturePanelController/DiffuseNameLabel: No texture", removed);
        }
    }
}
