using System;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class OnboardingTests
    {
        // On the desktop the onboarding panel shows its sign-up page at start; signing in fades it out and marks it seen, and the
        // next start does not show it.
        [Fact]
        public void SigningInFadesTheOnboardingOutAndTheNextStartDoesNotShowIt()
        {
            TestPlayer.Start();
            const string SignIn = "SignUpOverlay/SignupPanelController/", P = "OnboardingPanelController/";
            var panel = UIController.Instance.MainCanvasController.OnboardingPanelController;
            TestPlayer.Run("frames 60");
            Assert.True(panel.IsVisible && Runner.FindObject(P + "OnboardingSignupPage") != null);
            TestPlayer.Run($"type {SignIn}EmailInputField olga@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            Assert.False(panel.IsVisible);
            Assert.Equal(1, PlayerPrefs.GetInt("hasSeenWelcomePanel"));

            Runner.Reset();
            Runner.Start(Assembly.Load("QuanoRen"));
            TestPlayer.Run("frames 60");
            Assert.False(UIController.Instance.MainCanvasController.OnboardingPanelController.IsVisible);
        }

        // An account made on the web (its first sign-in there) signs in to the app through the web view: its second sign-in
        // pages on to the examples, one tile chosen at a time, whose View opens the chosen public example jig in the viewer.
        [Fact]
        public void ANewAccountsFirstAppSignInShowsTheExamplesAndViewOpensTheChosenOne()
        {
            TestPlayer.Start();
            const string SignIn = "SignUpOverlay/SignupPanelController/", P = "OnboardingPanelController/";
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.PostAsync(api + "/oauth/token", new StringContent("{\"username\":\"onb_new@x.com\",\"password\":\"x\"}")).Result.EnsureSuccessStatusCode();
            string opened = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField onb_new@x.com", $"click {SignIn}SocialLayout/UniversalLoginButton", "frames 10");
            string redirect = http.GetAsync(Regex.Match(opened, "OpenURL: (\\S+)").Groups[1].Value).Result.Headers.Location.OriginalString;
            TestPlayer.Run($"link {redirect}", "frames 300", $"click {P}OnboardingLandingPage/ContinueButton", "frames 60");

            const string Tiles = P + "OnboardingJigExamplePage/ExamplesHorizontalLayoutGroup/";
            TestPlayer.Run($"click {Tiles}TileSales(Clone)", $"click {Tiles}TileTraining(Clone)");
            string viewed = TestPlayer.Run($"click {P}OnboardingJigExamplePage/ViewJigButton", "frames 200", "screen");
            Assert.Contains("ArUIPanelController/StageCountLabel: 1 of 1", viewed);
            Assert.True(GameManager.Instance.IsJigLoaded && GameManager.Instance.IsViewingExampleJig);
            Assert.Equal("Training", DataManager.JigMetaData.ProjectName);
        }
    }
}
