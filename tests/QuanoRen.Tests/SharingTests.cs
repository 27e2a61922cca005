using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class SharingTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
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
            Assert.DoesNotContain("AccessPanelWarningLabel", screen);   // the seat warning is the access panel's
        }

        // The popup's invite to the team closes it for the home screen's team tab; its close button closes it.
        [Fact]
        public void InviteTeamMembersClosesThePopupForTheTeamTabAndCloseClosesIt()
        {
            OpenSharing("share27invite");
            var panel = Object.FindObjectOfType<SharingPanelController>(true);
            Assert.Contains("Analytics: TeamPanelButtonClicked", TestPlayer.Run($"click {Panel}InviteTeamMembersButton", "frames 60"));
            Assert.False(panel.gameObject.activeSelf);
            Assert.Equal(HomePanelType.Team, HomePanelController.CurrentHomePanel);

            TestPlayer.Run("click HomeBarPanelController_IPAD/SwitchButtonController/CreateButton", "frames 30", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click BarGlow/SettingsToggle", "frames 10", "click Drawer/ShareButton", "frames 120", $"click {Panel}MainCloseButton", "frames 60");
            Assert.False(panel.gameObject.activeSelf);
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

        static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient();

        // A call to the server stand-in as the signed-in user of the token; its answer.
        static string Call(string token, string method, string path, string body = null)
        {
            var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), System.Environment.GetEnvironmentVariable("QUANOREN_API_URL") + path);
            if (body != null) request.Content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            var response = Http.Send(request).EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        // A new server session of the user (signed in as the app signs in); its token.
        static string Token(string user) =>
            System.Text.Json.Nodes.JsonNode.Parse(Call(null, "POST", "/oauth/token", "{\"username\":\"" + user + "@x.com\",\"password\":\"x\"}"))["access_token"].ToString();

        // The owner's team with the teammate as its second member, added as the team's invite adds one; the owner's server token.
        static string TeamOfTwo(string owner, string mate)
        {
            TestPlayer.Start();
            string token = Token(owner);
            Token(mate);
            string team = System.Text.Json.Nodes.JsonNode.Parse(Call(token, "GET", "/tenants/v1"))[0]["ID"].ToString();
            Call(token, "POST", $"/tenants/v1/{team}/users", "{\"email\":\"" + mate + "@x.com\"}");
            return token;
        }

        [Fact]
        public void ATeammateIsGivenAccessByEMailAndShowsAsSharedWith()
        {
            // A paid team (the server's own test call) with a second member.
            TeamOfTwo("share3owner", "share3mate");
            QuanoRen.Server.Host.SetTeamPaid("share3owner@x.com");

            string opened = OpenSharing("share3owner");
            Assert.Contains(Panel + "UserCellsContainer/UserCell(Clone)/NameLabel: share3mate@x.com", opened);
            Assert.Contains("This Jig isn't currently shared with anyone", opened);
            // The teammate's cell (the owner's comes first, with its access already) gives access.
            string shared = TestPlayer.Run($"click {Panel}UserCellsContainer/UserCell(Clone)/GiveAccessButton", "frames 60", "screen");
            Assert.Contains("/invites/v1/bulk/v1", shared);
            Assert.Contains("This Jig is shared with 1 person", shared);
        }

        // A team over its seats: the share popup's main panel holds no seat warning; its manage access button opens the access
        // panel, which says so.
        [Fact]
        public void TheSeatWarningShowsInTheAccessPanelNotTheMainPanel()
        {
            TeamOfTwo("share30seats", "share30mate");
            Assert.DoesNotContain("AccessPanelWarningLabel", OpenSharing("share30seats"));
            string access = TestPlayer.Run($"click {Panel}ManageAccessButton", "frames 60", "screen");
            Assert.Contains("AccessPanelWarningLayout/AccessPanelWarningLabel: Your current plan is limited to 1 team member.", access);
        }

        [Fact]
        public void ATeammatesAccessChangesToEditAndIsRemoved()
        {
            TeamOfTwo("share17_role", "share17_rolemate");
            OpenSharing("share17_role");
            const string Cell = Panel + "UserCellsContainer/UserCell(Clone)/";
            // The owner's own row is first and locked; the click reaches the teammate's.
            string given = TestPlayer.Run($"click {Cell}GiveAccessButton", "frames 60", $"click {Cell}OptionsDropdown", "screen");
            Assert.Contains(Cell + "OptionsDropdown/Dropdown List/Item 2: Remove access", given);

            string edit = TestPlayer.Run("click Item 1: Can edit", "frames 60", "screen");
            Assert.Contains("/permissions/v1/", edit);
            Assert.Contains("This Jig is shared with 1 person (1 editor)", edit);

            string removed = TestPlayer.Run($"click {Cell}OptionsDropdown", "click Item 2: Remove access", "frames 60", "screen");
            Assert.Contains("HTTP Delete", removed);
            Assert.Contains("This Jig isn't currently shared with anyone", removed);
            Assert.NotNull(Runner.FindObject(Cell + "GiveAccessButton"));
        }

        [Fact]
        public void AnOutsiderInvitedWithTheMonitorAccountMayOnlyViewAndTheMonitorNeverShows()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField share17_guests@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            // Both invited at once, as the back end's bulk invite takes them.
            string token = Token("share17_guests");
            Call(token, "POST", "/invites/v1/bulk/v1", "{\"jig\":\"" + DataManager.JigMetaData.Id + "\",\"emails\":[\"share17_outsider@x.com\",\"monitor@company.example\"]}");
            string shown = TestPlayer.Run("click BarGlow/SettingsToggle", "frames 10", "click Drawer/ShareButton", "frames 120", "screen");
            Assert.Contains(Panel + "UserCellsContainer/UserCell(Clone)/NameLabel: share17_outsider@x.com", shown);
            Assert.DoesNotContain("monitor@company.example", shown);
            Assert.DoesNotContain("AccessPanelWarningLabel", shown);   // the seat warning is the access panel's
            // Someone outside the team may view, never edit.
            string choices = TestPlayer.Run($"click {Panel}UserCellsContainer/UserCell(Clone)/OptionsDropdown", "screen");
            Assert.Contains("Dropdown List/Item 1: Remove access", choices);
            Assert.DoesNotContain("Item 1: Can edit", choices);
        }

        [Fact]
        public void APaidPlansJigTakesAPasswordUnderTheEditLockWithANewOneShownAndGoesPrivate()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("share17_pass@x.com");
            OpenSharing("share17_pass");
            string set = TestPlayer.Run($"click {Panel}JigVisibilityDropdown", "click Item 2: Password", "frames 60", "screen");
            Assert.Contains("?action=lock", set);
            Assert.Contains("/visibility/link-password?regenPassword=false", set);
            Assert.Contains(Panel + "JigVisibilityDropdown/Label: Password", set);
            string first = DataManager.JigMetaData.Password;
            Assert.False(string.IsNullOrEmpty(first));

            // Back to the link and to a password again: the kept one is shown, and a new one can take its place.
            string again = TestPlayer.Run($"click {Panel}JigVisibilityDropdown", "click Item 0: Anyone with the link", "frames 60",
                $"click {Panel}JigVisibilityDropdown", "click Item 2: Password", "frames 10", "screen");
            Assert.Contains($"The current password is {first}. Would you like to generate a new one?", again);
            Assert.Contains("regenPassword=true", TestPlayer.Run("click New password", "frames 60", $"click {Panel}CopyPasswordButton", "frames 5"));
            Assert.NotEqual(first, DataManager.JigMetaData.Password);
            Assert.Equal(DataManager.JigMetaData.Password, GUIUtility.systemCopyBuffer);
            // The plan allows private jigs too.
            Assert.Contains("/visibility/private?", TestPlayer.Run($"click {Panel}JigVisibilityDropdown", "click Item 1: Private", "frames 60"));
            Assert.Equal("private", DataManager.JigMetaData.ProjectVisibility);
        }

        [Fact]
        public void AJigsHeroCardSaysItIsPasswordProtected()
        {
            TestPlayer.Start();
            string token = Token("share17_icon");
            string id = System.Text.Json.Nodes.JsonNode.Parse(Call(token, "POST", "/me/jigs/v4", "{\"JigMetaData\":{\"ProjectName\":\"Lock\"}}"))["id"].ToString();
            Call(token, "PUT", $"/me/jigs/v2/{id}/visibility/link-password");
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField share17_icon@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click HomeBarPanelController_IPAD/SwitchButtonController/CreateButton", "frames 60", "click CreatePanelController/JigGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)/Button", "frames 60");
            var icon = UITestKit.Get<JigVisibilityIconController>(UIController.Instance.MainCanvasController.HeroPanelController, "_visibilityIconController");
            Assert.Equal("Password protected", UITestKit.Get<string>(UITestKit.Get<Tooltip>(icon, "_visibilityIconTooltip"), "_descriptionText"));
            Assert.True(UITestKit.Get<UnityEngine.UI.Image>(icon, "_visibilityIcon").gameObject.activeSelf);
        }

        [Fact]
        public void TheARQRCodeIsAskedForAgainByRefreshAfterAnError()
        {
            const string Bar = "NavigationBar UI Toolkit/";
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField share17_qr@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 200", $"click {Bar}AddToggle", "frames 10", $"click {Bar}TextItem", "frames 60");
            // The session ends on the server: the new (private) jig's code is refused.
            Call(Security.AuthToken, "POST", "/oauth/logout");
            string failed = TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 20", $"click {Bar}ViewInARItem", "frames 30", "screen");
            Assert.Contains("QrCodePopupController/DescriptionLabel: An error occurred, please refresh to try again", failed);
            // Signed in again elsewhere, the owner lets anyone with the link view it; refresh asks again.
            string token = Token("share17_qr");
            Call(token, "PUT", $"/me/jigs/v2/{DataManager.JigMetaData.Id}/visibility/link");
            string again = TestPlayer.Run("click QrCodePopupController/RefreshButton", "frames 30", "screen");
            Assert.Contains("QrCodePopupController/DescriptionLabel: Scan the QR code with your device to view your Jig in AR", again);
            Assert.Null(Runner.FindObject("QrCodePopupController/RefreshButton"));
            Assert.True(UITestKit.Get<UnityEngine.UI.RawImage>(UIController.Instance.MainCanvasController.QRCodePopup, "_qrCodeImage").enabled);
        }

        [Fact]
        public void TheQRCodeTabSavesTheJigsLargeCodeAsAnImage()
        {
            OpenSharing("share17_save");
            string saved = TestPlayer.Run($"click {Panel}SwitchButtonController/QrCodeButton", "frames 30", $"click {Panel}DownloadQRCodeButton", "frames 10");
            string id = DataManager.JigMetaData.Id;
            Assert.Contains($"/jigs/v2/{id}/qrcode?size=large", saved);
            Assert.Contains("QRCodeSaved", saved);
            var image = new Texture2D(2, 2);
            Assert.True(image.LoadImage(System.IO.File.ReadAllBytes(System.IO.Path.Combine(Application.persistentDataPath, $"QRCode_{id}.png"))) && image.width > 0);
            // The saved feedback stands in for the button a while.
            Assert.NotNull(Runner.FindObject(Panel + "DownloadedQRFeedbackButton"));
            TestPlayer.Run("frames 120");
            Assert.NotNull(Runner.FindObject(Panel + "DownloadQRCodeButton"));
        }

        [Fact]
        public void TheViewJigMenuPreviewsTheJigOnThisDevice()
        {
            const string Bar = "NavigationBar UI Toolkit/";
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField share17_preview@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 200", $"click {Bar}AddToggle", "frames 10", $"click {Bar}TextItem", "frames 60");
            string preview = TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 20", $"click {Bar}PreviewItem", "frames 120", "screen");
            Assert.Contains("ViewJigInDeviceButtonClicked", preview);
            Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
            Assert.Contains("ArUIPanelController/StageCountLabel: 1 of 1", preview);
            // The viewer's small panel shows the jig's code for a phone.
            Assert.Contains($"/jigs/v2/{DataManager.JigMetaData.Id}/qrcode?size=large", preview);
        }

        [Fact]
        public void TheViewJigMenuOpensTheJigInTheBrowserAndVisionProAndShowsItsQRCodeForAR()
        {
            const string Bar = "NavigationBar UI Toolkit/";
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField share3view@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 200", $"click {Bar}AddToggle", "frames 10", $"click {Bar}TextItem", "frames 60");
            string id = DataManager.JigMetaData.Id;
            string browser = TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 20", $"click {Bar}OpenInBrowserItem", "frames 30");
            Assert.Contains($"OpenURL: {DataManager.JigMetaData.DeeplinkURL}", browser);

            TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 20", $"click {Bar}OpenInVisionProItem", "frames 30");
            var main = UIController.Instance.MainCanvasController;
            Assert.True(main.OpenInAvpPopupController.gameObject.activeSelf);

            string ar = TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 20", $"click {Bar}ViewInARItem", "frames 30", "screen");
            Assert.Contains($"/jigs/v2/{id}/qrcode", ar);
            Assert.Contains("QrCodePopupController/DescriptionLabel: Scan the QR code with your device to view your Jig in AR", ar);
            Assert.True(UITestKit.Get<UnityEngine.UI.RawImage>(main.QRCodePopup, "_qrCodeImage").texture is Texture2D code && code.width > 0);
        }
}
}
