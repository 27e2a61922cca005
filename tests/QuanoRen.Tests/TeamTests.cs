using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class TeamTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";

        static string SignInAs(string email) =>
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300", "screen");

        [Fact]
        public void TheTeamsQuestionsAreAnsweredFromTheServersWordAndANewJigPassesTheJigLimitCheck()
        {
            TestPlayer.Start();
            SignInAs("cleo@team.example");
            var account = AccountManager.Instance;
            Assert.Equal("cleo's team", account.CurrentTenant.Name);
            Assert.True(account.IsFreeTier && !account.IsPro && !account.IsQuanoRenStaff);
            Assert.Equal((0, 0, 0), (account.MaxJigs, account.TeamStorageLimitMB, account.CurrentTenant.Subscription.ViewJigStepMax));
            Assert.True(account.CreateJigsAllowed && account.CopyJigsAllowed && account.EditJigsAllowed && account.DeleteJigsAllowed);
            // The team's owner manages it and its jigs; the library stays a paid team's.
            Assert.True(account.ViewTeamJigsAllowed && account.ManageTenantAllowed && account.IsTeamAdmin);
            Assert.False(account.ViewTenantLibraryAllowed || account.AddLibraryModelAllowed);

            string created = TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 120");
            Assert.True(created.IndexOf($"/tenants/v1/{account.CurrentTenantId}/jigs/count") < created.IndexOf("HTTP Post " + Environment.GetEnvironmentVariable("QUANOREN_API_URL") + "/me/jigs/v4"));
            Assert.Contains("New Jig Created", created);
        }

        [Fact]
        public void SwitchingTeamReloadsItsDataAndStyleAndTheThemeIsReadBackFromDisk()
        {
            TestPlayer.Start();
            // A paid team, whose members' home bar shows its Team tab.
            int doraTeam = QuanoRen.Server.Host.SetTeamPaid("dora@team.example");
            SignInAs("dora@team.example");
            var add = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/tenants/v1/{doraTeam}/users") { Content = new StringContent("{\"email\":\"eli@team.example\"}") };
            add.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            new HttpClient().Send(add).EnsureSuccessStatusCode();
            TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "click HomeSideBarController/AppOptionsPanelController/LogoutButton", "frames 300");

            SignInAs("eli@team.example");
            Assert.Equal("eli's team", AccountManager.Instance.CurrentTenant.Name);
            string screen = TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "click HomeSideBarController/AppOptionsPanelController/TenantButton", "frames 60",
                "click SettingsOptionPanelController/OptionCellsContainer/dora's team", "frames 300", "click HomeBarPanelController_IPAD/SwitchButtonController/TeamButton", "frames 120", "screen");
            Assert.Equal(doraTeam, AccountManager.Instance.CurrentTenant.ID);
            Assert.Equal(doraTeam, PlayerPrefs.GetInt("lastSelectedTenantId"));
            Assert.Contains("TeamPanelController/TenantNameLabel: dora's team", screen);
            Assert.Contains("TeamPanelController/MemberCountLabel: <b>2</b> Members", screen);
            Assert.Same(AccountManager.Instance.CurrentTenant.Style, JigUIStyle.Current);

            // The next start reads the saved theme back.
            Runner.Reset();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Runner.Start(Assembly.Load("QuanoRen"));
                Runner.Execute("frames 5", output);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("Couldnt find and deserialize the file style1", output.ToString());
            Assert.Equal("304DE4", JigUIStyle.Current.Colors[StyleColor.Color1]);
        }

        [Fact]
        public void TheStaffToolsAreNeverReachedByANonStaffUser()
        {
            TestPlayer.Start();
            SignInAs("finn@team.example");
            string editor = TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 120", "screen", "click StaffToggle");
            Assert.Contains("StageRibbonPanelController/Content/StepTile(Clone)/Text: 1", editor);
            Assert.Contains("Nothing to click named StaffToggle", editor);
        }
    }
}
