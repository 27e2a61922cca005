using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using QuanoRen.Core;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class HomeTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Bar = "HomeBarPanelController_IPAD/";

        [Fact]
        public void TheHomeBarShowsTheFreeTeamAndItsTabsSwitchBetweenOwnJigsTutorialsAndPublicJigsUpgradeAndAppOptions()
        {
            TestPlayer.Start();
            string home = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h11ann@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300", "screen");
            // A desktop's home bar: the team's name, the upgrade button on the free tier, no Team tab.
            Assert.Contains(Bar + "TenantNameLabel: h11ann's team", home);
            Assert.Contains(Bar + "UpgradeButton/UpgradeButtonLabel: Upgrade", home);
            Assert.DoesNotContain("HomeBarPanelController_IPHONE", home);
            Assert.Null(Runner.FindObject(Bar + "SwitchButtonController/TeamButton"));

            HomePanelController panels = UIController.Instance.MainCanvasController.HomePanelController;
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            string create = TestPlayer.Run($"click {Bar}SwitchButtonController/CreateButton", "frames 120", "screen");
            Assert.Contains($"HTTP Get {api}/me/jigs/v2", create);
            Assert.Contains("CreatePanelController/HeaderLayout_IPAD/JigsCountLabel_IPAD: You have 0 Jigs", create);
            // The Tutorials list offers a free team the book-a-demo popup after 3 s, once.
            string tutorials = TestPlayer.Run("click TutorialsButton_IPAD", "frames 190", "screen");
            Assert.Contains("BookADemoPopupController/TitleLabel: We’re here to help", tutorials);
            Assert.Equal(1, PlayerPrefs.GetInt("bookADemoPopupSeen"));
            Assert.Contains("OpenURL: https://www.vendor.example/pricing#book-a-demo", TestPlayer.Run("click BookADemoPopupController/BookADemoButton"));
            string explore = TestPlayer.Run($"click {Bar}SwitchButtonController/ExploreButton", "frames 120");
            Assert.Contains($"HTTP Get {api}/jigs/v2\n", explore.Replace("\r", ""));
            Assert.Equal((true, false), (panels.ExplorePanelController.IsVisible, panels.CreatePanelController.IsVisible));
            Assert.False(UIController.Instance.MainCanvasController.BookADemoPopupController.gameObject.activeSelf);   // leaving the tab hides it

            string upgrade = TestPlayer.Run($"click {Bar}UpgradeButton", "frames 60", "screen");
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", upgrade);

            string options = TestPlayer.Run($"click {Bar}AppOptionsButton", "frames 30", "screen");
            Assert.Contains("HomeSideBarController/AppOptionsPanelController/EmailLabel: h11ann@example.com", options);
        }

        const string Tile = "CreatePanelController/JigGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)/";

        static string SignInLines(string email) =>
            string.Join("\n", "frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");

        // A jig saved through the server's own calls, as the user's other device would (its metadata as JSON), and
        // then, if asked, the server's answer to a further call on it ({id} in the address).
        static string SaveJig(string email, string metadata, string then = null)
        {
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            string reply = http.PostAsync(api + "/oauth/token", new StringContent($"{{\"username\":\"{email}\",\"password\":\"x\"}}")).Result.Content.ReadAsStringAsync().Result;
            string bearer = "Bearer " + Regex.Match(reply, "\"access_token\":\"([^\"]+)\"").Groups[1].Value;
            var save = new HttpRequestMessage(HttpMethod.Post, api + "/me/jigs/v4") { Content = new StringContent($"{{\"JigMetaData\":{metadata}}}") };
            save.Headers.Add("Authorization", bearer);
            string id = Regex.Match(http.Send(save).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result, "\"id\":\"(\\w+)\"").Groups[1].Value;
            if (then == null) return id;
            var call = new HttpRequestMessage(HttpMethod.Put, api + then.Replace("{id}", id));
            call.Headers.Add("Authorization", bearer);
            return id + " " + http.Send(call).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void AJigMadeInTheWorkshopShowsInMyJigsWithItsTitleBackOnTheHomeScreen()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home3made@example.com").Split('\n'));
            string home = TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 200", "click NavigationBar UI Toolkit/HomeButton", "frames 30",
                "click Buttons/Don't save", "frames 120", "screen");
            Assert.DoesNotContain("Exception", home);
            Assert.Contains("CreatePanelController/HeaderLayout_IPAD/JigsCountLabel_IPAD: You have 1 Jig", home);
            Assert.Contains(Tile + "ProjectName: Untitled", home);
        }

        [Fact]
        public void ATilesClickOpensTheHeroCardWithTheJigsDetailsAndEditOpensTheJigInTheWorkshop()
        {
            TestPlayer.Start();
            SaveJig("home3hero@example.com", "{\"ProjectName\":\"Gearbox\",\"ProjectDescription\":\"Two shafts\",\"Views\":7}");
            string hero = TestPlayer.Run(SignInLines("home3hero@example.com").Split('\n').Append($"click {Bar}SwitchButtonController/CreateButton").Append("frames 60").Append($"click {Tile}Button").Append("frames 60").Append("screen").ToArray());
            Assert.Contains("HeroPanelController/MainTitleLabel: Gearbox", hero);
            Assert.Contains("HeroPanelController/MainDescriptionLabel: Two shafts", hero);
            Assert.Contains("HeroPanelController/ViewsDisplayController/ViewCountLabel: 7 views", hero);
            Assert.Contains("HeroPanelController/OwnerDisplayLabel/DisplayLabel: <b>Team access</b>  Not shared with anyone", hero);
            string edit = TestPlayer.Run("click HeroPanelController/EditButton", "frames 200", "screen");
            Assert.DoesNotContain("Update required", edit);
            Assert.Matches("HTTP Get .*/jigs/v4/\\w+", edit);
            Assert.Contains("StageRibbonPanelController/Content/StepTile(Clone)/Text: 1", edit);
        }

        // The app options' team choice: the signed-in member picks another team of theirs.
        static string[] SwitchTeam(string team) =>
            new[] { $"click {Bar}AppOptionsButton", "frames 30", "click HomeSideBarController/AppOptionsPanelController/TenantButton", "frames 60", $"click SettingsOptionPanelController/OptionCellsContainer/{team}", "frames 300" };

        // Signs in and opens the Create tab's My Jigs.
        static string MyJigs(string email) =>
            TestPlayer.Run(SignInLines(email).Split('\n').Append($"click {Bar}SwitchButtonController/CreateButton").Append("frames 60").ToArray());

        [Fact]
        public void TheHeroCardOffersACopyOfAnotherTeamsPublicJigOnlyWhereItsOwnerAllowsAnyone()
        {
            TestPlayer.Start();
            const string ExploreTile = "ExplorePanelController/JigTilesContainer/presses/ContentLayoutGroup/JigTilePrefab(Clone)/Button";
            SaveJig("home11_maker@x.com", "{\"ProjectName\":\"Pump\",\"ProjectVisibility\":\"public\",\"Categories\":[\"presses\"]}");
            SaveJig("home11_maker@x.com", "{\"ProjectName\":\"Press\",\"ProjectVisibility\":\"public\",\"Categories\":[\"presses\"],\"CopyableByPermission\":\"anyone\"}");
            TestPlayer.Run(SignInLines("home11_taker@x.com").Split('\n').Append($"click {Bar}SwitchButtonController/ExploreButton").Append("frames 200").ToArray());
            // Copyable by its owner's team only (the default): the card offers no copy.
            string pump = TestPlayer.Run("type ExplorePanelController/SearchInputField pump", "frames 30", $"click {ExploreTile}", "frames 60", "click HeroPanelController/CopyButton");
            Assert.Contains("Nothing to click named HeroPanelController/CopyButton", pump);
            TestPlayer.Run("type ExplorePanelController/SearchInputField press", "frames 30", $"click {ExploreTile}", "frames 60", "click HeroPanelController/CopyButton", "frames 60");
            Assert.Contains("\"ProjectName\":\"Press (copy)\"", ServerGet("home11_taker@x.com", "/me/jigs/v2"));
        }

        [Fact]
        public void AMemberIsOfferedACopyOfATeammatesPublicJigCopyableByTheTeam()
        {
            TestPlayer.Start();
            int team = QuanoRen.Server.Host.SetTeamPaid("home11_boss@x.com");
            SaveJig("home11_boss@x.com", "{\"ProjectName\":\"Lathe\",\"ProjectVisibility\":\"public\",\"Categories\":[\"lathes\"]}");
            AddMember("home11_boss@x.com", team, "home11_crew@x.com");
            TestPlayer.Run(SignInLines("home11_crew@x.com").Split('\n').Concat(SwitchTeam("home11_boss's team")).Append($"click {Bar}SwitchButtonController/ExploreButton").Append("frames 200").ToArray());
            TestPlayer.Run("click ExplorePanelController/JigTilesContainer/lathes/ContentLayoutGroup/JigTilePrefab(Clone)/Button", "frames 60", "click HeroPanelController/CopyButton", "frames 60");
            Assert.Contains("\"ProjectName\":\"Lathe (copy)\"", ServerGet("home11_crew@x.com", "/me/jigs/v2"));
        }

        [Fact]
        public void ALongPressOnATileStartsDeleteModeAndItsRemoveButtonDeletesTheJigAfterConfirming()
        {
            TestPlayer.Start();
            string id = SaveJig("home11_delete@x.com", "{\"ProjectName\":\"Gearbox\"}");
            MyJigs("home11_delete@x.com");
            TestPlayer.Run($"press {Tile.TrimEnd('/')}", "frames 40", "release", "frames 30");
            string asked = TestPlayer.Run($"click {Tile}RemoveButton", "frames 30", "screen");
            Assert.Contains("Header/Title: Are you sure?", asked);
            string deleted = TestPlayer.Run("click Delete Jig", "frames 60", "screen");
            Assert.Contains($"HTTP Delete {Environment.GetEnvironmentVariable("QUANOREN_API_URL")}/me/jigs/v2/{id}", deleted);
            Assert.DoesNotContain("ProjectName: Gearbox", deleted);
            Assert.DoesNotContain(id, ServerGet("home11_delete@x.com", "/me/jigs/v2"));
        }

        [Fact]
        public void TheHeroCardsDeleteAsksFirstAndDeletesTheJig()
        {
            TestPlayer.Start();
            string id = SaveJig("home27_delete@x.com", "{\"ProjectName\":\"Gearbox\"}");
            MyJigs("home27_delete@x.com");
            string asked = TestPlayer.Run($"click {Tile}Button", "frames 60", "click HeroPanelController/MoreButton", "frames 30", "click HeroPanelController/DeleteJigButton", "frames 30", "screen");
            Assert.Contains("Header/Title: Are you sure?", asked);
            TestPlayer.Run("click Delete Jig", "frames 60");
            Assert.DoesNotContain(id, ServerGet("home27_delete@x.com", "/me/jigs/v2"));
        }

        // The server's answer to a GET, as the user's other device would ask it.
        static string ServerGet(string email, string path)
        {
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            string reply = http.PostAsync(api + "/oauth/token", new StringContent($"{{\"username\":\"{email}\",\"password\":\"x\"}}")).Result.Content.ReadAsStringAsync().Result;
            var get = new HttpRequestMessage(HttpMethod.Get, api + path);
            get.Headers.Add("Authorization", "Bearer " + Regex.Match(reply, "\"access_token\":\"([^\"]+)\"").Groups[1].Value);
            return http.Send(get).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void TheHeroCardsViewOpensAJigMadeInTheWorkshopInTheViewer()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home11_view@x.com").Split('\n'));
            TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 200", "click NavigationBar UI Toolkit/HomeButton", "frames 30", "click Buttons/Don't save", "frames 120");
            string viewed = TestPlayer.Run($"click {Tile}Button", "frames 60", "click HeroPanelController/ViewInARButton", "frames 200");
            Assert.DoesNotContain("Exception", viewed);
            Assert.True(GameManager.Instance.IsJigLoaded && GameManager.Instance.ViewOnly);
            Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
        }

        [Fact]
        public void TheHeroCardsViewOfAJigFromANewerAppAsksForTheUpdateAndOpensNothing()
        {
            TestPlayer.Start();
            SaveJig("home11_newer@x.com", "{\"ProjectName\":\"Future\",\"FormatVersion\":14}");
            MyJigs("home11_newer@x.com");
            string view = TestPlayer.Run($"click {Tile}Button", "frames 60", "click HeroPanelController/ViewInARButton", "frames 60", "screen");
            Assert.Contains("Header/Title: Update required", view);
            Assert.DoesNotContain("/jigs/v4/", view);
            Assert.False(GameManager.Instance.IsJigLoaded);
        }

        [Fact]
        public void TheHeroCardsShareOpensTheSharePanelOnTheJig()
        {
            TestPlayer.Start();
            SaveJig("home11_share@x.com", "{\"ProjectName\":\"Gearbox\"}");
            MyJigs("home11_share@x.com");
            // The card's access line lists who the jig is shared with.
            string users = TestPlayer.Run($"click {Tile}Button", "frames 60", "click HeroPanelController/OwnerDisplayButton", "frames 60", "screen");
            Assert.Contains("SharingPanelController/UserCellsContainer/UserCell(Clone)/NameLabel: home11_share@x.com", users);
            string share = TestPlayer.Run("click HeroPanelController/ShareButton", "frames 60", "screen");
            Assert.Contains("Analytics: ShareButtonClicked", share);
            Assert.Contains("SharingPanelController/UserCellsContainer/UserCell(Clone)/NameLabel: home11_share@x.com", share);
        }

        [Fact]
        public void TheHeroCardsCopyMakesANamedCopyOnTheServerAndClosesTheCard()
        {
            TestPlayer.Start();
            SaveJig("home11_copy@x.com", "{\"ProjectName\":\"Gearbox\"}");
            MyJigs("home11_copy@x.com");
            TestPlayer.Run($"click {Tile}Button", "frames 60", "click HeroPanelController/CopyButton", "frames 60");
            Assert.Contains("\"ProjectName\":\"Gearbox (copy)\"", ServerGet("home11_copy@x.com", "/me/jigs/v2"));
            Assert.False(UIController.Instance.MainCanvasController.HeroPanelController.gameObject.activeSelf);
        }

        [Fact]
        public void HDGraphicsAsksFirstAndOkTurnsTheQualityHighAndTheEnvironmentChoiceIsHiddenFromAMemberOnProduction()
        {
            TestPlayer.Start();
            const string Options = "HomeSideBarController/AppOptionsPanelController/";
            TestPlayer.Run(SignInLines("home11_hd@x.com").Split('\n').Append($"click {Bar}AppOptionsButton").Append("frames 30").ToArray());
            Assert.NotNull(Runner.FindObject(Options + "GraphicsSettingsSwitch"));
            Assert.Null(Runner.FindObject(Options + "EnvironmentDropdown"));
            Assert.Null(Runner.FindObject(Options + "ArOcclusionSwitch"));   // a desktop has no people occlusion
            Assert.Null(Runner.FindObject(Options + "DeleteAccountButton"));   // nor the account's deletion
            string asked = TestPlayer.Run($"click {Options}GraphicsSettingsSwitch", "frames 30", "screen");
            Assert.Contains("Header/Title: HD Graphics", asked);
            TestPlayer.Run("click Ok", "frames 10");
            Assert.Equal(GraphicsQuality.High, SettingsManager.Graphics.CurrentQuality);
            Assert.Equal(1, PlayerPrefs.GetInt("hdGraphics"));
        }

        // Cancelling HD graphics' question leaves the switch and the preference off: the next start runs in the default medium quality.
        [Fact]
        public void CancellingHDGraphicsLeavesThePreferenceOffForTheNextStart()
        {
            TestPlayer.Start();
            const string Options = "HomeSideBarController/AppOptionsPanelController/";
            TestPlayer.Run(SignInLines("home_hdcancel@x.com").Split('\n').Concat(new[] { $"click {Bar}AppOptionsButton", "frames 30", $"click {Options}GraphicsSettingsSwitch", "frames 30", "click Cancel", "frames 10" }).ToArray());
            Assert.False(Runner.FindObject(Options + "GraphicsSettingsSwitch").GetComponent<Switch>().IsOn);
            Runner.Reset();
            Runner.Start(System.Reflection.Assembly.Load("QuanoRen"));
            TestPlayer.Run("frames 10");
            Assert.Equal(GraphicsQuality.Medium, SettingsManager.Graphics.CurrentQuality);
        }

        // A staff member's app options hold the environment choice, the current one shown; choosing another switches to it, signs
        // out and closes the options. Off production a guest's options hold it too: production is chosen back.
        [Fact]
        public void TheStaffsEnvironmentChoiceListsTheEnvironmentsAndChoosingOneSwitchesAndSignsOut()
        {
            TestPlayer.Start();
            const string Choice = "HomeSideBarController/AppOptionsPanelController/EnvironmentDropdown/EnvironmentDropDownController/EnvironmentDropdown";
            QuanoRen.Server.Host.SetTeamName("home_env@x.com", "QuanoRenStaff");
            string shown = TestPlayer.Run(SignInLines("home_env@x.com").Split('\n').Concat(new[] { $"click {Bar}AppOptionsButton", "frames 30", $"click {Choice}", "screen" }).ToArray());
            Assert.Contains(Choice + "/Label: Production", shown);
            Assert.Contains(Choice + "/Dropdown List/Item 4: Staging/Item Label: Staging", shown);
            TestPlayer.Run("click Item 4: Staging", "frames 60");
            Assert.Equal(Environments.Staging, ServerIOCore.CurrentEnvironment);
            Assert.False(Security.IsLoggedIn());
            Assert.False(UIController.Instance.MainCanvasController.HomePanelController.AppOptionsPanelController.IsVisible);
            TestPlayer.Run($"click {Bar}AppOptionsButton", "frames 30", $"click {Choice}", "click Item 0: Production", "frames 30");
            Assert.Equal(Environments.Production, ServerIOCore.CurrentEnvironment);
        }

        [Fact]
        public void AGuestsAppOptionsOfferLoginWhichOpensTheCreateTabsSignIn()
        {
            TestPlayer.Start();
            const string Options = "HomeSideBarController/AppOptionsPanelController/";
            TestPlayer.Run("frames 60", $"click {Bar}AppOptionsButton", "frames 30");
            Assert.NotNull(Runner.FindObject(Options + "LoginButton"));
            Assert.Null(Runner.FindObject(Options + "LogoutButton"));
            Assert.Null(Runner.FindObject(Options + "EmailLabel"));
            string login = TestPlayer.Run($"click {Options}LoginButton", "frames 60");
            Assert.Contains("Analytics: EnteredCreateTab", login);
            Assert.Equal(HomePanelType.Create, HomePanelController.CurrentHomePanel);
            Assert.Null(Runner.FindObject(Options + "VersionLabel"));
        }

        [Fact]
        public void ANewJigShowsTheSampleCADPromptAndFromTheSecondTimeItOffersNotToAskAgain()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home11_cad@x.com").Split('\n'));
            var prompt = UIController.Instance.MainCanvasController.SampleCADPopupController;
            TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 200");
            Assert.True(prompt.gameObject.activeSelf);
            Assert.Null(Runner.FindObject("SampleCADPopupController/ToggleBoxSection"));
            // Its sample button opens the public model library.
            Assert.Contains("HTTP Get " + Environment.GetEnvironmentVariable("QUANOREN_API_URL") + "/tenants/v1/1/library/v2", TestPlayer.Run("click SampleCADPopupController/SampleButton", "frames 60"));
            Assert.False(prompt.gameObject.activeSelf);
            TestPlayer.Run("click NavigationBar UI Toolkit/HomeButton", "frames 30", "click Buttons/Don't save", "frames 120", "click CreatePanelController/CreateJigButton_IPAD", "frames 200");
            Assert.True(prompt.gameObject.activeSelf);
            Assert.NotNull(Runner.FindObject("SampleCADPopupController/ToggleBoxSection"));
            // Its own-file button starts the import (its file picker).
            Assert.Contains("Analytics: ImportOwnModelButtonClicked", TestPlayer.Run("click SampleCADPopupController/OwnCADFileButton", "frames 30"));
            Assert.False(prompt.gameObject.activeSelf);
        }

        [Fact]
        public void SearchNarrowsMyJigsToTheMatchingOnes()
        {
            TestPlayer.Start();
            SaveJig("home3find@example.com", "{\"ProjectName\":\"Apple press\"}");
            SaveJig("home3find@example.com", "{\"ProjectName\":\"Zed valve\"}");
            TestPlayer.Run(SignInLines("home3find@example.com").Split('\n').Append($"click {Bar}SwitchButtonController/CreateButton").Append("frames 60").ToArray());
            string zed = TestPlayer.Run("type CreatePanelController/SearchInputField valve", "frames 10", "screen");
            Assert.Contains(Tile + "ProjectName: Zed valve", zed);
            Assert.DoesNotContain("ProjectName: Apple press", zed);
            string apple = TestPlayer.Run("type CreatePanelController/SearchInputField APP", "frames 10", "screen");
            Assert.Contains(Tile + "ProjectName: Apple press", apple);
            Assert.DoesNotContain("ProjectName: Zed valve", apple);
        }

        [Fact]
        public void SortByNameOrdersMyJigsByName()
        {
            TestPlayer.Start();
            SaveJig("home27_sort@x.com", "{\"ProjectName\":\"Apple press\"}");
            SaveJig("home27_sort@x.com", "{\"ProjectName\":\"Zed valve\"}");
            MyJigs("home27_sort@x.com");
            // The grid shows its first tile: the last modified, then by name.
            Assert.Contains(Tile + "ProjectName: Zed valve", TestPlayer.Run("screen"));
            const string Sort = "CreatePanelController/HeaderLayout_IPAD/JigSortDropdown_IPAD";
            string sorted = TestPlayer.Run($"click {Sort}", "frames 5", $"click {Sort}/Dropdown List/Item 3: Sort by name", "frames 30", "screen");
            Assert.Contains(Tile + "ProjectName: Apple press", sorted);
        }

        [Fact]
        public void TheContactTabsLinksAndTheHomeScreensLinksOpenTheirPages()
        {
            TestPlayer.Start();
            string contact = TestPlayer.Run("frames 60", $"click {Bar}SwitchButtonController/ContactButton", "frames 30", "click ContactPanelController/BugButton", "click ContactPanelController/RequestFeatureButton",
                "click ContactPanelController/BookADemoButton", "click ContactPanelController/WriteAReviewButton", "click HomePanelController/FacebookButton", "click HomePanelController/TwitterButton",
                "click HomePanelController/WebsiteButton", "click HomePanelController/LearnTileButton");
            Assert.Contains("Analytics: EnteredContactTab", contact);
            foreach (string page in new[] { "links.example/e/contact-us", "links.example/e/feature-request", "links.example/e/book-a-demo", "links.example/e/review-invite",
                         "facebook.com/quanoren/", "twitter.com/quanoren", "127.0.0.1", "link.company.example/e/learn-more" })
            {
                Assert.Contains("OpenURL: https://" + page, contact);
            }
        }

        [Fact]
        public void TheTutorialTileStartsTheTutorialAndTheHelpCentreOpensItsPage()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home27_learn@x.com").Split('\n'));
            Assert.Contains("OpenURL: https://link.helpcenter.example/e/in-app-help-center", TestPlayer.Run("click CreatePanelController/HelpCenterButton", "frames 30"));
            TestPlayer.Run("click TutorialsButton_IPAD", "frames 30", "click CreatePanelController/TutorialTile", "frames 30");
            Assert.True(UIController.Instance.TutoController.IsTutorial);
        }

        [Fact]
        public void ResetHintsSaysSoAndHideUIWarnsFirstAndHidesTheViewersUI()
        {
            TestPlayer.Start();
            const string Options = "HomeSideBarController/AppOptionsPanelController/";
            TestPlayer.Run(SignInLines("home27_options@x.com").Split('\n').Append($"click {Bar}AppOptionsButton").Append("frames 30").ToArray());
            Assert.Contains("NotificationPanelController/Text: Tooltips have been reset", TestPlayer.Run($"click {Options}ResetHintsButton", "frames 30", "screen"));
            string hide = TestPlayer.Run($"click {Options}ARUISwitch", "frames 30", "screen");
            Assert.Contains("Header/Title: Hide entire user interface", hide);
            Assert.Equal(1, PlayerPrefs.GetInt("hideARUI"));
        }

        [Fact]
        public void APaidTeamsTeamTabShowsItsMembersSeatsAndJigsAndAnInviteFromANonManagerIsRefused()
        {
            TestPlayer.Start();
            SaveJig("home3pro@example.com", "{\"ProjectName\":\"Crank\"}");
            int team = QuanoRen.Server.Host.SetTeamPaid("home3pro@example.com");
            AddMember("home3pro@example.com", team, "home3mate@example.com");
            // The member (not the team's owner, so no manager) signs in and picks the owner's team.
            TestPlayer.Run(SignInLines("home3mate@example.com").Split('\n').Concat(SwitchTeam("home3pro's team")).ToArray());
            string screen = TestPlayer.Run($"click {Bar}SwitchButtonController/TeamButton", "frames 120", "screen");
            Assert.Contains("TeamPanelController/TeamMembersScrollRect/Viewport/Content/TeamMemberCell(Clone)/Label: home3mate@example.com", screen);
            Assert.Contains("TeamPanelController/MemberCountLabel: <b>2</b> Members (<b>1</b> seats)", screen);
            Assert.Contains("TeamPanelController/JigCountLabel: <b>1</b> Jig", screen);
            Assert.DoesNotContain("StorageUsedLabel", screen);   // no storage limit, no storage bar
            string invite = TestPlayer.Run("type TeamPanelController/EmailInputField bo@example.com", "click TeamPanelController/InviteButton", "frames 30", "screen");
            Assert.Contains("Sorry, only team managers can add new team members.", invite);
        }

        // Adds a member to the team through the server's own call, as its owner.
        static void AddMember(string owner, int team, string email)
        {
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            string reply = http.PostAsync(api + "/oauth/token", new StringContent($"{{\"username\":\"{owner}\",\"password\":\"x\"}}")).Result.Content.ReadAsStringAsync().Result;
            var add = new HttpRequestMessage(HttpMethod.Post, api + $"/tenants/v1/{team}/users") { Content = new StringContent($"{{\"email\":\"{email}\"}}") };
            add.Headers.Add("Authorization", "Bearer " + Regex.Match(reply, "\"access_token\":\"([^\"]+)\"").Groups[1].Value);
            http.Send(add).EnsureSuccessStatusCode();
        }

        [Fact]
        public void TheUpgradePopupsCloseButtonHidesItAndItsTexts()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home12_free@x.com").Split('\n'));
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", TestPlayer.Run($"click {Bar}UpgradeButton", "frames 60", "screen"));
            string closed = TestPlayer.Run("click GenericUpgradeDriverPopupController/CloseButton", "frames 30", "screen");
            Assert.False(UIController.Instance.MainCanvasController.GenericUpgradeDriverPopupController.gameObject.activeSelf);
            Assert.DoesNotContain("GenericUpgradeDriverPopupController", closed);
        }

        [Fact]
        public void TheOptionsTeamListShowsEachTeamsNameInItsCell()
        {
            TestPlayer.Start();
            int team = QuanoRen.Server.Host.SetTeamPaid("home12_boss@x.com");
            AddMember("home12_boss@x.com", team, "home12_crew@x.com");
            string list = TestPlayer.Run(SignInLines("home12_crew@x.com").Split('\n').Concat(SwitchTeam("home12_boss's team").Take(4)).Append("screen").ToArray());
            Assert.Contains("SettingsOptionPanelController/OptionCellsContainer/home12_boss's team/Label: home12_boss's team", list);
            Assert.Contains("SettingsOptionPanelController/OptionCellsContainer/home12_crew's team/Label: home12_crew's team", list);
            Assert.DoesNotContain("SettingsOptionPanelController/OptionCellLabel", list);
        }

        [Fact]
        public void TheTeamsOwnerManagesItSoItsInvitePastTheSeatsMeetsTheUpgradeGate()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("home4lead@example.com");
            TestPlayer.Run(SignInLines("home4lead@example.com").Split('\n'));
            string invite = TestPlayer.Run($"click {Bar}SwitchButtonController/TeamButton", "frames 120", "type TeamPanelController/EmailInputField bo@example.com",
                "click TeamPanelController/InviteButton", "frames 30", "screen");
            Assert.DoesNotContain("only team managers", invite);
            Assert.True(UIController.Instance.MainCanvasController.GenericUpgradeDriverPopupController.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheOwnersInviteWithinTheSeatsIsSentAfterConfirmingAndTheNewMemberIsListed()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("home11_lead@x.com");
            QuanoRen.Server.Host.SetTeamSeats("home11_lead@x.com", 2);
            TestPlayer.Run(SignInLines("home11_lead@x.com").Split('\n'));
            string asked = TestPlayer.Run($"click {Bar}SwitchButtonController/TeamButton", "frames 120", "type TeamPanelController/EmailInputField home11_mate@x.com",
                "click TeamPanelController/InviteButton", "frames 30", "screen");
            Assert.Contains("Description: You're about to invite new people to home11_lead's team.", asked);
            string sent = TestPlayer.Run("click Send invitations", "frames 60", "screen");
            Assert.Contains($"HTTP Post {Environment.GetEnvironmentVariable("QUANOREN_API_URL")}/tenants/v1/{AccountManager.Instance.CurrentTenantId}/users", sent);
            Assert.Contains("TeamMemberCell(Clone)/Label: home11_mate@x.com", sent);
            Assert.Contains("TeamPanelController/MemberCountLabel: <b>2</b> Members (<b>2</b> seats)", sent);
        }

        [Fact]
        public void TheTeamTabShowsTheStorageUsedAgainstThePlansStorageLimit()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("home11_store@x.com");
            QuanoRen.Server.Host.SetTeamStorageLimit("home11_store@x.com", 10);
            TestPlayer.Run(SignInLines("home11_store@x.com").Split('\n'));
            string team = TestPlayer.Run($"click {Bar}SwitchButtonController/TeamButton", "frames 120", "screen");
            Assert.Contains("TeamPanelController/StorageUsedLabel: Using <b>0 B</b> of <b>10 MB</b>", team);
            Assert.NotNull(Runner.FindObject("TeamPanelController/StorageUsedSlider"));
        }

        [Fact]
        public void TheOwnersTeamJigsListTheTeamsJigsAndTheShareFilterNarrowsThem()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home4jigs@example.com").Split('\n'));
            int team = AccountManager.Instance.CurrentTenantId;
            SaveJig("home4jigs@example.com", $"{{\"ProjectName\":\"Shared cam\",\"Tenants\":[{{\"TenantID\":{team},\"Type\":\"Sharing\",\"Permissions\":[\"view\"]}}]}}");
            SaveJig("home4jigs@example.com", "{\"ProjectName\":\"Private cam\"}");
            string shared = TestPlayer.Run("click CreatePanelController/TeamJigsButton_IPAD", "frames 60", "screen");
            Assert.Contains("CreatePanelController/HeaderLayout_IPAD/JigsCountLabel_IPAD: 1 Jig shared with your team", shared);
            Assert.Contains(Tile + "ProjectName: Shared cam", shared);
            Assert.DoesNotContain("ProjectName: Private cam", shared);
            const string Filter = "CreatePanelController/HeaderLayout_IPAD/JigShareFilterDropdown_IPAD";
            string all = TestPlayer.Run($"click {Filter}", "frames 5", $"click {Filter}/Dropdown List/Item 0: Show all", "frames 60", "screen");
            Assert.Contains("CreatePanelController/HeaderLayout_IPAD/JigsCountLabel_IPAD: 2 Jigs made by your team", all);
            Assert.Contains(Tile + "ProjectName: Private cam", all);
        }

        [Fact]
        public void APasswordProtectedJigFromALinkAsksForItsPasswordSaysAWrongOneIsWrongAndOpensWithTheRightOne()
        {
            TestPlayer.Start();
            string[] made = SaveJig("home3owner@example.com", "{\"ProjectName\":\"Vault\"}", "/me/jigs/v2/{id}/visibility/link-password").Split(' ', 2);
            string password = Regex.Match(made[1], "\"Password\":\"(\\w+)\"").Groups[1].Value;
            TestPlayer.Run(SignInLines("home3visitor@example.com").Split('\n'));
            string asked = TestPlayer.Run($"link quanoren://open?jig={made[0]}&mode=view", "frames 60", "screen");
            Assert.Contains($"/jigs/v2/{made[0]}/metadatapartial/v1", asked);
            Assert.True(UIController.Instance.MainCanvasController.PasswordPromptPopupController.gameObject.activeInHierarchy);
            string wrong = TestPlayer.Run("type PasswordPromptPopupController/InputField nope", "click PasswordPromptPopupController/SubmitButton", "frames 30", "screen");
            // A wrong one: the server refuses it and the field shows its failure, the prompt still up.
            Assert.Contains("tokens/v1/password failed: 401", wrong);
            Assert.False(Runner.FindObject("PasswordPromptPopupController/InputField").GetComponent<SimpleInputField>().IsInputValid);
            Assert.True(UIController.Instance.MainCanvasController.PasswordPromptPopupController.gameObject.activeInHierarchy);
            string opened = TestPlayer.Run($"type PasswordPromptPopupController/InputField {password}", "click PasswordPromptPopupController/SubmitButton", "frames 120", "screen");
            Assert.Contains($"HTTP Get {Environment.GetEnvironmentVariable("QUANOREN_API_URL")}/jigs/v4/{made[0]}", opened);
            Assert.False(UIController.Instance.MainCanvasController.PasswordPromptPopupController.gameObject.activeInHierarchy);
        }

        [Fact]
        public void NewJigAtThePlansJigLimitShowsTheCapacityGateAndCreatesNothing()
        {
            TestPlayer.Start();
            SaveJig("home3full@example.com", "{\"ProjectName\":\"Only\"}");
            QuanoRen.Server.Host.SetTeamJigLimit("home3full@example.com", 1);
            TestPlayer.Run(SignInLines("home3full@example.com").Split('\n'));
            string gate = TestPlayer.Run("click CreatePanelController/CreateJigButton_IPAD", "frames 30", "screen");
            Assert.Contains("Header/Title: Jig limit reached", gate);
            Assert.DoesNotContain("/me/jigs/v4", gate);
        }

        [Fact]
        public void TheExploreTabListsPublicJigsByCategoryWithTheSignUpBannerForAGuestAndSearchNarrowsThem()
        {
            TestPlayer.Start();
            // Someone's public jig, saved through the server's own calls.
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            string reply = http.PostAsync(api + "/oauth/token", new StringContent("{\"username\":\"h11cat@example.com\",\"password\":\"x\"}")).Result.Content.ReadAsStringAsync().Result;
            var save = new HttpRequestMessage(HttpMethod.Post, api + "/me/jigs/v4")
            {
                Content = new StringContent("{\"JigMetaData\":{\"ProjectName\":\"Pump\",\"ProjectVisibility\":\"public\",\"Categories\":[\"machines\"]}}")
            };
            save.Headers.Add("Authorization", "Bearer " + Regex.Match(reply, "\"access_token\":\"([^\"]+)\"").Groups[1].Value);
            http.Send(save).EnsureSuccessStatusCode();

            string explore = TestPlayer.Run("frames 60", $"click {Bar}SwitchButtonController/ExploreButton", "frames 200", "screen");
            Assert.Contains("ExplorePanelController/JigTilesContainer/machines/CategoryName: Machines (1)", explore);
            Assert.Contains("ExplorePanelController/JigTilesContainer/machines/ContentLayoutGroup/JigTilePrefab(Clone)/ProjectName: Pump", explore);
            Assert.NotNull(Runner.FindObject("ExplorePanelController/PromoteSignupBannerPanel"));
            // The banner's button takes a guest to the Create tab's sign-in; back to Explore.
            TestPlayer.Run("click ExplorePanelController/PromoteSignupBannerPanel/SignupPromoteBannerButton", "frames 30");
            Assert.Equal(HomePanelType.Create, HomePanelController.CurrentHomePanel);
            TestPlayer.Run($"click {Bar}SwitchButtonController/ExploreButton", "frames 200");
            // Pointing at a tile scales it: the tile prefab is a RectTransform, as the tile's code fetches.
            string pointed = TestPlayer.Run("click ExplorePanelController/JigTilesContainer/machines/ContentLayoutGroup/JigTilePrefab(Clone)", "frames 30");
            Assert.DoesNotContain("Exception", pointed);
            TestPlayer.Run("type ExplorePanelController/SearchInputField valve", "frames 30");
            Assert.Null(Runner.FindObject("ExplorePanelController/JigTilesContainer/machines/ContentLayoutGroup/JigTilePrefab(Clone)"));
        }

        // The upgrade popup's plan comparison shows the dyna config's tiers; the config also holds the feature rules and the sound size.
        [Fact]
        public void TheUpgradePopupComparesTheDynaConfigsPlansAndTheConfigSetsTheFeatureRulesAndSoundSize()
        {
            TestPlayer.Start();
            TestPlayer.Run(SignInLines("home28_plans@x.com").Split('\n'));
            string plans = TestPlayer.Run($"click {Bar}UpgradeButton", "frames 60", "screen");
            Assert.Contains("UpgradeDriverPanelController/FreeMaxJigsLabel: 3 Jigs per user", plans);
            Assert.Contains("UpgradeDriverPanelController/StarterPlanNameLabel: Team", plans);
            Assert.Contains("UpgradeDriverPanelController/OrgSeatsLabel: <b>25 user seats</b> included", plans);
            Assert.True(AccountManager.Instance.FeatureConfig.IsSUPAllowed());
            Assert.Equal(20, AccountManager.Instance.FileFormatConfig.MaxSoundUploadSizeMB);
            Assert.Contains("OpenURL: https://www.company.example/book-a-demo", TestPlayer.Run("click UpgradeDriverPanelController/UpgradeNowButton"));
        }

        // An invite to a mistyped e-mail (typed twice, in other cases) says so in the error label, which the team's refresh after
        // the invites keeps, and gives the address back once.
        [Fact]
        public void AnInviteToAMistypedEmailKeepsItsErrorAfterTheTeamsRefresh()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("home28_lead@x.com");
            QuanoRen.Server.Host.SetTeamSeats("home28_lead@x.com", 3);
            TestPlayer.Run(SignInLines("home28_lead@x.com").Split('\n'));
            string refused = TestPlayer.Run($"click {Bar}SwitchButtonController/TeamButton", "frames 120", "type TeamPanelController/EmailInputField Bo.example.com bo.example.com",
                "click TeamPanelController/InviteButton", "frames 30", "click Send invitations", "frames 60", "screen");
            Assert.Contains("TeamPanelController/ErrorLabel: <color=#", refused);
            Assert.Contains("Some invitations could not be sent.", refused);
            Assert.Contains("TeamPanelController/EmailInputField/Text: bo.example.com\n", refused);
        }

        // Deleting a jig while a search narrows My Jigs counts the jigs left, not the ones the search shows.
        [Fact]
        public void DeletingAJigWhileASearchIsOnCountsTheJigsLeft()
        {
            TestPlayer.Start();
            SaveJig("home28_count@x.com", "{\"ProjectName\":\"Gearbox\"}");
            SaveJig("home28_count@x.com", "{\"ProjectName\":\"Valve\"}");
            MyJigs("home28_count@x.com");
            TestPlayer.Run($"press {Tile.TrimEnd('/')}", "frames 40", "release", "frames 30", "type CreatePanelController/SearchInputField gear", "frames 10");
            string deleted = TestPlayer.Run($"click {Tile}RemoveButton", "frames 30", "click Delete Jig", "frames 60", "screen");
            Assert.Contains("CreatePanelController/HeaderLayout_IPAD/JigsCountLabel_IPAD: You have 1 Jig", deleted);
        }

        // The first screen keeps the app options (their version and units) hidden until the bar's options button opens them.
        [Fact]
        public void TheFirstScreenShowsNoAppOptionsUntilTheBarOpensThem()
        {
            TestPlayer.Start();
            Assert.DoesNotContain("AppOptionsPanelController/", TestPlayer.Run("frames 60", "screen"));
            Assert.Contains("AppOptionsPanelController/VersionLabel: v1.0.0", TestPlayer.Run($"click {Bar}AppOptionsButton", "frames 30", "screen"));
        }

        // On a phone the Create tab shows its phone bar's sort, not the tablet header's sort and jig count.
        [Fact]
        public void OnAPhoneTheCreateTabShowsThePhoneBarsSortAndNotTheTabletHeader()
        {
            Environment.SetEnvironmentVariable("QUANOREN_PLATFORM", "IPhonePlayer");
            try
            {
                TestPlayer.Start();
                string home = TestPlayer.Run(SignInLines("home_phone@x.com").Split('\n').Append("screen").ToArray());
                Assert.Contains("CreatePanelController/JigSortDropdown_IPHONE/Label: Sort by date modified", home);
                Assert.DoesNotContain("_IPAD", home);
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUANOREN_PLATFORM", null);
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }
    }
}
