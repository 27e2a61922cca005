using System;
using System.Net.Http;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class JigLifeTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";

        // Signs in and clicks the home screen's create button: the jig is made on the server and opened.
        static string SignInAndCreate(string email)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            return TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 120", "screen");
        }

        static string ServerMeta(string jigId)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccountManager.Instance.Token);
            return http.GetStringAsync(Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/jigs/v2/{jigId}/metadata/v1").Result;
        }

        [Fact]
        public void CreatingAJigMakesItOnTheServerTakesTheLockAndOpensItForEditingWithOneStep()
        {
            string screen = SignInAndCreate("h12create@x.com");
            var meta = DataManager.JigMetaData;
            Assert.False(string.IsNullOrEmpty(meta.Id));
            Assert.Equal("Untitled", meta.ProjectName);
            Assert.True(meta.UserCanEdit());
            Assert.Contains("\"LockOwnerEmail\":\"h12create@x.com\"", ServerMeta(meta.Id));
            var game = GameManager.Instance;
            Assert.True(game.IsJigLoadedForEditing && game.IsJigSaved);
            Assert.Equal(GameManager.AppView.Edit, game.CurrentView);
            Assert.Equal(1, StageManager.Instance.StageCount);
            Assert.Contains("StageRibbonPanelController/Content/StepTile(Clone)/Text: 1", screen);
        }
    
        [Fact]
        public void SavedStepsComeBackWhenTheJigIsLeftAndLoadedAgainAndLeavingReleasesTheLock()
        {
            SignInAndCreate("h12save@x.com");
            string id = DataManager.JigMetaData.Id;
            // The ribbon's add-step button (its UI is another job's) and the step instructions field.
            UIController.Instance.MainCanvasController.StageRibbonPanelController.OnClickAddStageButton();
            StageManager.Instance.CurrentStage.StageInstructions = "Fit the lid";
            bool? saved = null;
            GameManager.Instance.SaveJig(s => saved = s);
            string save = TestPlayer.Run("frames 120");
            Assert.True(saved);
            Assert.Contains("Jig saved successfully", save);
            Assert.Equal(2, DataManager.JigMetaData.Version);
            Assert.True(System.IO.File.Exists(FileIOCore.MakeLocalJigFilePath(id, FileIOCore.JigFileType.Backup)));
            Assert.Contains("\"LockOwnerEmail\":\"h12save@x.com\"", ServerMeta(id));

            GameManager.Instance.ExitWorkspace();
            TestPlayer.Run("frames 30");
            Assert.False(GameManager.Instance.IsJigLoaded);
            Assert.Equal(GameManager.AppView.Home, GameManager.Instance.CurrentView);
            Assert.DoesNotContain("LockOwnerEmail", ServerMeta(id));

            // A jig tile's open (JigListPanelController.JigSelected): for editing, as the owner may.
            GameManager.Instance.TryLoadJig(id, 0, false, false, "HeroPanel");
            string screen = TestPlayer.Run("frames 120", "screen");
            Assert.True(GameManager.Instance.IsEditingJig);
            Assert.Equal(2, StageManager.Instance.StageCount);
            Assert.Equal(0, StageManager.Instance.CurrentStageIndex);
            Assert.Equal("Fit the lid", StageManager.Instance.Stages[1].StageInstructions);
            Assert.Contains("StageRibbonPanelController/Content/StepTile(Clone)/Text: 2", screen);
        }
    }
}
