using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class SharingTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";
        const string Panel = "MainCanvasController/SharingPanelController/";

        // Signs in, creates a jig and opens its share popup from the settings drawer.
        static string OpenSharing(string user)
        {
            TestPlayer.Start();
            return TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click BarGlow/SettingsToggle", "frames 10", "click Drawer/ShareButton", "frames 120", "screen");
        }

        [Fact]
        public void ANewJigIsItsCreatorsToShare()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h16share@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            AccountManager account = AccountManager.Instance;
            Assert.Equal(account.JigUserId, DataManager.JigMetaData.OwnerUserID);
            Assert.Equal(account.CurrentTenantId, DataManager.JigMetaData.OwnerTenantID);
            Assert.True(DataManager.JigMetaData.CanShareJig());
            // The workspace's share button shows for the owner.
            var share = UITestKit.Get<UnityEngine.UI.Button>(UIController.Instance.MainCanvasController.WorkspaceController, "_shareButton");
            Assert.True(share.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheSharePopupShowsTheJigsVisibilityAndPeople()
        {
            string screen = OpenSharing("h17open");
            Assert.Contains(Panel + "JigVisibilityDropdown/Label: Private", screen);
            Assert.Contains(Panel + "UserCellsContainer/UserCell(Clone)/NameLabel: h17open@x.com", screen);
            Assert.Contains(Panel + "UserCellsContainer/UserCell(Clone)/RoleLabel: Owner", screen);
            Assert.Contains("limited to 1 team member", screen);
        }

        [Fact]
        public void VisibilityGoesToTheLinkUnderTheEditLockAndPasswordAsksAFreePlanToUpgrade()
        {
            OpenSharing("h17visible");
            string link = TestPlayer.Run($"click {Panel}JigVisibilityDropdown", "click Item 0: Anyone with the link", "frames 60", "screen");
            Assert.Contains("?action=lock", link);
            Assert.Contains("/visibility/link?", link);
            Assert.Contains(Panel + "JigVisibilityDropdown/Label: Anyone with the link", link);
            Assert.Equal("link", DataManager.JigMetaData.ProjectVisibility);

            string password = TestPlayer.Run($"click {Panel}JigVisibilityDropdown", "click Item 2: Password", "frames 30", "screen");
            Assert.DoesNotContain("/visibility/", password);
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", password);
            Assert.Contains(Panel + "JigVisibilityDropdown/Label: Anyone with the link", password);
        }

        [Fact]
        public void CopyLinkPutsTheJigsLinkOnTheClipboard()
        {
            OpenSharing("h17link");
            string output = TestPlayer.Run($"click {Panel}ShareLinkButton", "frames 10");
            Assert.Equal(DataManager.JigMetaData.DeeplinkURL + "&r=1", GUIUtility.systemCopyBuffer);
            Assert.Contains("JigSharedViaShareableLink", output);
            Assert.Contains("ShareLinkButtonClicked", output);
        }

        [Fact]
        public void TeamSwitchesSaveTheTeamsAccessUnderTheEditLock()
        {
            OpenSharing("h17team");
            string output = TestPlayer.Run($"click {Panel}ShareWithTeamSwitch", "frames 60", $"click {Panel}TeamCanEditSwitch", "frames 60",
                $"click {Panel}AllowReSharingSwitch", "frames 60");
            Assert.Contains("/metadata/v1", output);
            Assert.Contains("meta=p1,TEAM_CAN_VIEW&meta=p2,True", output);
            Assert.Contains("meta=p1,TEAM_CAN_EDIT&meta=p2,True", output);
            Assert.Contains("meta=p1,ALLOW_RE_SHARING&meta=p2,True", output);
            foreach (string name in new[] { "ShareWithTeamSwitch", "TeamCanEditSwitch", "AllowReSharingSwitch" })
                Assert.True(Runner.FindObject(Panel + name).GetComponent<Switch>().IsOn, name);
        }
    
        [Fact]
        public void TheQRCodeTabShowsTheJigsCodeAndTheEmbedTabCopiesItsCodeWithTheOptionsChosen()
        {
            OpenSharing("share3tabs");
            var panel = Object.FindObjectOfType<SharingPanelController>();
            string qr = TestPlayer.Run($"click {Panel}SwitchButtonController/QrCodeButton", "frames 30");
            Assert.Contains($"/jigs/v2/{DataManager.JigMetaData.Id}/qrcode", qr);
            Assert.True(UITestKit.Get<GameObject>(panel, "_QrCodePanel").activeSelf);
            Assert.True(UITestKit.Get<UnityEngine.UI.RawImage>(panel, "_qrCodeImage").texture is Texture2D code && code.width > 0);

            string embed = TestPlayer.Run($"click {Panel}SwitchButtonController/EmbedButton", "frames 30", "screen",
                $"click {Panel}EmbedCellLeftContainer/EmbedCell(Clone)/Switch", $"click {Panel}CopyEmbedButton", "frames 5");
            Assert.Contains(Panel + "EmbedCellLeftContainer/EmbedCell(Clone)/Label: Autoplay", embed);
            Assert.StartsWith("<iframe src=\"" + System.Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/viewer?jig={DataManager.JigMetaData.Id}&autoplay=1", GUIUtility.systemCopyBuffer);
            Assert.Contains("CopyEmbedCodeButtonClicked", embed);
        }

        [Fact]
        public void AtStartTheViewersSmallQRPanelAsksForNoCodeWithNoJig()
        {
            TestPlayer.Start();
            Assert.DoesNotContain("/qrcode", TestPlayer.Run("frames 30"));
            Assert.False(UIController.Instance.MainCanvasController.ARUIPanelController.gameObject.activeSelf);
        }
}
}
