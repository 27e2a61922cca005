using System.Linq;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class AccountTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";

        [Fact]
        public void SignInWithEmailAndPasswordThenSignOut()
        {
            TestPlayer.Start();
            string failed = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField ada@example.com", $"click {SignIn}SubmitButton", "frames 120", "screen");
            Assert.False(Security.IsLoggedIn());
            Assert.Contains("SignUpOverlay/SignupPanelController/ErrorPanelText: Wrong email or password.", failed);

            string screen = TestPlayer.Run($"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300", "screen");
            Assert.True(Security.IsLoggedIn());
            Assert.Equal("ada@example.com", AccountManager.Instance.Email);
            Assert.Equal("ada@example.com", PlayerPrefs.GetString("email"));
            // The token's user and teams; the last team is picked, read from the server and its style applied.
            AccountManager account = AccountManager.Instance;
            Assert.NotEmpty(account.JigUserId);
            Assert.Equal(account.TenantTokens.Single().id, account.CurrentTenantId);
            Assert.Equal(account.CurrentTenantId, PlayerPrefs.GetInt("lastSelectedTenantId"));
            Assert.Equal("ada's team", account.CurrentTenant.Name);
            Assert.Same(account.CurrentTenant.Style, JigUIStyle.Current);
            // Home, its one sign-in form hidden with the Create tab's overlay.
            Assert.Contains("JigsCountLabel_IPAD: You have 0 Jigs", screen);
            Assert.DoesNotContain("SignupPanelController", screen);
            Assert.Same(Object.FindObjectOfType<SignupPanelController>(true), UIController.Instance.MainCanvasController.SignupPanelController);

            string options = TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "screen");
            Assert.Contains("HomeSideBarController/AppOptionsPanelController/EmailLabel: ada@example.com", options);
            TestPlayer.Run("click HomeSideBarController/AppOptionsPanelController/LogoutButton", "frames 300");
            Assert.False(Security.IsLoggedIn());
            Assert.Equal("", PlayerPrefs.GetString("token"));
        }

        // A paid team's members may keep a jig on the device (its available-offline switch, saving a copy).
        [Fact]
        public void APaidTeamsMemberMayKeepJigsOffline()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("h29paid@example.com");
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29paid@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            Assert.True(AccountManager.Instance.OfflineModeAllowed);
        }
    }
}
