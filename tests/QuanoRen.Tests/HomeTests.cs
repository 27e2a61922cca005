using System;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class HomeTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";
        const string Bar = "HomeBarPanelController_IPAD/";

        [Fact]
        public void TheHomeBarShowsTheFreeTeamAndItsTabsSwitchBetweenPublicAndOwnJigsUpgradeAndAppOptions()
        {
            TestPlayer.Start();
            string home = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h11ann@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300", "screen");
            // A desktop's home bar: the team's name, the upgrade button on the free tier, no Team tab.
            Assert.Contains(Bar + "TenantNameLabel: h11ann's team", home);
            Assert.Contains(Bar + "UpgradeButtonLabel: Upgrade", home);
            Assert.DoesNotContain("HomeBarPanelController_IPHONE", home);
            Assert.Null(Runner.FindObject(Bar + "SwitchButtonController/TeamButton"));

            HomePanelController panels = UIController.Instance.MainCanvasController.HomePanelController;
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            string create = TestPlayer.Run($"click {Bar}SwitchButtonController/CreateButton", "frames 120", "screen");
            Assert.Contains($"HTTP Get {api}/me/jigs/v2", create);
            Assert.Contains("CreatePanelController/JigsCountLabel_IPAD: You have 0 Jigs", create);
            string explore = TestPlayer.Run($"click {Bar}SwitchButtonController/ExploreButton", "frames 120");
            Assert.Contains($"HTTP Get {api}/jigs/v2\n", explore.Replace("\r", ""));
            Assert.Equal((true, false), (panels.ExplorePanelController.IsVisible, panels.CreatePanelController.IsVisible));

            string upgrade = TestPlayer.Run($"click {Bar}UpgradeButton", "frames 60", "screen");
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", upgrade);

            string options = TestPlayer.Run($"click {Bar}AppOptionsButton", "frames 30", "screen");
            Assert.Contains("HomeSideBarController/AppOptionsPanelController/EmailLabel: h11ann@example.com", options);
        }
    }
}
