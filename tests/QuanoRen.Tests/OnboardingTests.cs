using System.Reflection;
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
    }
}
