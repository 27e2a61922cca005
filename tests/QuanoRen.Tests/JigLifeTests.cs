using System;
using System.Linq;
using System.Net.Http;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class JigLifeTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";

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
            Assert.Contains($"POST /statistics/{meta.Id}/quanoren-desktop/JigCreated", screen);   // the jig's statistics posted
        }
    
        [Fact]
        public void ASavedStepsInstructionsComeBackWhenTheJigIsLeftAndOpenedAgainAndLeavingReleasesTheLock()
        {
            SignInAndCreate("h12save@x.com");
            string id = DataManager.JigMetaData.Id;
            string save = TestPlayer.Run("type StageInstructionPanel_DESKTOP/InputField Fit the lid", "frames 10", "click NavigationBar UI Toolkit/SaveButton", "frames 120");
            Assert.Contains("Jig saved successfully", save);
            Assert.Equal(2, DataManager.JigMetaData.Version);
            Assert.True(System.IO.File.Exists(FileIOCore.MakeLocalJigFilePath(id, FileIOCore.JigFileType.Backup)));
            Assert.Contains("\"LockOwnerEmail\":\"h12save@x.com\"", ServerMeta(id));

            TestPlayer.Run("click NavigationBar UI Toolkit/HomeButton", "frames 30", "click Buttons/Don't save", "frames 120");
            Assert.False(GameManager.Instance.IsJigLoaded);
            Assert.Equal(GameManager.AppView.Home, GameManager.Instance.CurrentView);
            Assert.DoesNotContain("LockOwnerEmail", ServerMeta(id));

            // The tile's card opens it for editing, as the owner may.
            string screen = TestPlayer.Run("click CreatePanelController/JigGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)/Button", "frames 60", "click HeroPanelController/EditButton", "frames 120", "screen");
            Assert.True(GameManager.Instance.IsEditingJig);
            Assert.Equal(id, DataManager.JigMetaData.Id);
            Assert.Equal("Fit the lid", StageManager.Instance.CurrentStage.StageInstructions);
            Assert.Contains("StageInstructionPanel_DESKTOP/InputField/Text: Fit the lid", screen);   // shown in its field
            Assert.Contains("StageRibbonPanelController/Content/StepTile(Clone)/Text: 1", screen);
        }
    
        [Fact]
        public void LinksOpenTheJigForEditingAfterThePermissionCheckOrInTheViewer()
        {
            SignInAndCreate("h12link@x.com");
            string id = DataManager.JigMetaData.Id;
            TestPlayer.Run("click NavigationBar UI Toolkit/HomeButton", "frames 30", "click Buttons/Don't save");
            string denied = TestPlayer.Run("frames 30", "link quanoren://open?jig=NOSUCHJG&mode=edit", "frames 60", "screen");
            Assert.Contains("Title: Cannot edit Jig", denied);
            Assert.False(GameManager.Instance.IsJigLoaded);

            TestPlayer.Run($"link quanoren://open?jig={id}&mode=edit", "frames 120");
            Assert.True(GameManager.Instance.IsEditingJig);
            Assert.Equal(id, DataManager.JigMetaData.Id);
            TestPlayer.Run("click NavigationBar UI Toolkit/HomeButton", "frames 30", "click Buttons/Don't save");

            TestPlayer.Run("frames 30", $"link quanoren://open?jig={id}&mode=view", "frames 120");
            Assert.True(GameManager.Instance.IsJigLoaded && GameManager.Instance.ViewOnly);
            Assert.Equal(GameManager.AppView.View, GameManager.Instance.CurrentView);
        }
    
        [Fact]
        public void CopyingTheOpenJigMakesANamedCopyOnTheServerAndOpensIt()
        {
            SignInAndCreate("h12copy@x.com");
            string id = DataManager.JigMetaData.Id;
            // The jig settings panel's copy.
            string copied = TestPlayer.Run("click NavigationBar UI Toolkit/SettingsToggle", "frames 30", "click SaveCopyButton", "frames 120");
            Assert.Contains($"/me/jigs/v2/{id}?action=copy", copied);
            string copyId = DataManager.JigMetaData.Id;
            Assert.NotEqual(id, copyId);
            Assert.Equal("Untitled (copy)", DataManager.JigMetaData.ProjectName);
            Assert.Contains($"\"OriginalId\":\"{id}\"", ServerMeta(copyId));
            Assert.True(GameManager.Instance.IsEditingJig);
        }
    
        // The server is told of this app version (as its admin would), the app starts and checks it, then it is taken back.
        static string StartWithAppVersion(string supportEnd)
        {
            TestPlayer.Fresh();
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            string version = $"{{\"Application\":\"quanoren-desktop\",\"Platform\":\"win\",\"Name\":\"{Application.version}\",\"SupportEnd\":\"{supportEnd}\",\"ExpiryReminderStartOffsetHRS\":48,\"UpgradeReminderMessage\":\"Support ends {{0}}.\"}}";
            string sent = http.PostAsync(api + "/appversions/v1", new StringContent(version)).Result.Content.ReadAsStringAsync().Result;
            try
            {
                TestPlayer.Start();
                return TestPlayer.Run("frames 60", "screen");
            }
            finally
            {
                http.DeleteAsync(api + "/appversions/v1/" + System.Text.Json.JsonDocument.Parse(sent).RootElement.GetProperty("ID").GetInt32()).Wait();
            }
        }

        [Fact]
        public void TheAppVersionCheckWarnsOfAnExpiringVersionAndStopsAnExpiredOne()
        {
            string expiring = StartWithAppVersion(DateTime.UtcNow.AddHours(3).ToString("o"));
            Assert.Contains("/appversions/v1/supported?application=quanoren-desktop&platform=win", expiring);
            Assert.Contains("Title: Version expiring soon", expiring);
            Assert.Equal(EAppVersionState.ExpiringSoon, AppVersionCheckManager.Instance.GetState());

            string expired = StartWithAppVersion(DateTime.UtcNow.AddHours(-1).ToString("o"));
            Assert.Contains("Version unsupported", expired);
            Assert.Equal(EAppVersionState.Expired, AppVersionCheckManager.Instance.GetState());

            string link = TestPlayer.Run("link quanoren://open?jig=AbCdEfGh&minimumVersion=999.0", "frames 30", "screen");
            Assert.Contains("Title: Update required", link);
        }
    
        [Fact]
        public void SavingOverANewerVersionShowsTheConflictPopup()
        {
            SignInAndCreate("h12conflict@x.com");
            string id = DataManager.JigMetaData.Id;
            // Another device renames the jig: the server's version moves on.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccountManager.Instance.Token);
            http.PutAsync(Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/me/jigs/v2/{id}/metadata/v1", new StringContent("{\"ProjectName\":\"Renamed\"}")).Result.EnsureSuccessStatusCode();

            string screen = TestPlayer.Run("click NavigationBar UI Toolkit/SaveButton", "frames 120", "screen");
            Assert.DoesNotContain("Jig saved successfully", screen);
            Assert.Contains("Title: Your changes couldn't be saved", screen);
            Assert.Contains("A more recent version of this Jig was saved from another device.", screen);
        }
    
        [Fact]
        public void StepInstructionsTypedAreKeptInTheStepAndUndoneAndRedone()
        {
            SignInAndCreate("h12undo@x.com");
            const string field = "StageInstructionPanel_DESKTOP/InputField";
            TestPlayer.Run($"type {field} Open the box", "frames 10", $"type {field} Lift the lid", "frames 10");
            var stages = StageManager.Instance;
            Assert.Equal("Lift the lid", stages.CurrentStage.StageInstructions);

            TestPlayer.Run("click NavigationBar UI Toolkit/UndoButton", "frames 30");
            Assert.Equal("Open the box", stages.CurrentStage.StageInstructions);
            Assert.Equal("Open the box", ((TMPro.TMP_InputField)Runner.FindObject(field).GetComponent(typeof(TMPro.TMP_InputField))).text);
            TestPlayer.Run("click NavigationBar UI Toolkit/RedoButton", "frames 30");
            Assert.Equal("Lift the lid", stages.CurrentStage.StageInstructions);
        }
    
        // Signs in, creates a jig and imports a cube through the add menu (EditingViewTests' cube).
        static string CreateWithCube(string user)
        {
            TestPlayer.Start();
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), user + "-cube.glb");
            System.IO.File.WriteAllBytes(path, EditingViewTests.CubeGlb());
            return TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10", "click Footer/ContinueButton", "frames 120");
        }

        [Fact]
        public void AnImportedModelTakesTheBuiltInDefaultMaterial()
        {
            string import = CreateWithCube("h12bsteps");
            Assert.DoesNotContain("Default material not found", import);
            var element = (QuanoRen.JigElements.RenderedElement)ElementManager.Instance.JigElements.First(e => e.CompareTag("element"));
            Assert.Equal(MaterialManager.Instance.DefaultImportMaterialId, element.CurrentMaterialID);
        }

        // A save the server refuses as a conflict leaves the device's backup: the hero card's load-backup button opens it, not the server's version.
        [Fact]
        public void TheHeroCardsLoadBackupOpensTheBackupASaveRefusedAsAConflictLeft()
        {
            SignInAndCreate("h28backup@x.com");
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccountManager.Instance.Token);
            http.PutAsync(Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/me/jigs/v2/{DataManager.JigMetaData.Id}/metadata/v1", new StringContent("{\"ProjectName\":\"Fit A\"}")).Result.EnsureSuccessStatusCode();
            const string Bar = "NavigationBar UI Toolkit/";
            string refused = TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", "type NameField Fit B", $"click {Bar}SettingsToggle", "frames 30",
                $"click {Bar}HomeButton", "frames 30", "click Buttons/Save", "frames 120", "screen");
            Assert.Contains("Title: Your changes couldn't be saved", refused);
            string card = TestPlayer.Run("click Load latest version", "frames 200", $"click {Bar}HomeButton", "frames 30", "click Buttons/Don't save", "frames 60",
                "click CreatePanelController/JigGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)/Button", "frames 60", "screen");
            Assert.Contains("HeroPanelController/MainTitleLabel: Fit A", card);
            TestPlayer.Run("click HeroPanelController/LoadBackupButton", "frames 200");
            Assert.Equal("Fit B", DataManager.JigMetaData.ProjectName);
            Assert.Equal(GameManager.AppView.Edit, GameManager.Instance.CurrentView);
        }

        // The conflict popup's "Save a copy" copies the open version, with the changes the server refused, not the server's.
        [Fact]
        public void TheConflictPopupsSaveACopyCopiesTheOpenVersionNotTheServers()
        {
            SignInAndCreate("h30copy@x.com");
            string id = DataManager.JigMetaData.Id, api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccountManager.Instance.Token);
            http.PutAsync(api + $"/me/jigs/v2/{id}/metadata/v1", new StringContent("{\"ProjectName\":\"Fit A\"}")).Result.EnsureSuccessStatusCode();
            const string Bar = "NavigationBar UI Toolkit/";
            string refused = TestPlayer.Run("type StageInstructionPanel_DESKTOP/InputField Fit B", "frames 10", $"click {Bar}SettingsToggle", "frames 30", "type NameField Fit B",
                $"click {Bar}SettingsToggle", "frames 30", $"click {Bar}SaveButton", "frames 120", "screen");
            Assert.Contains("Title: Your changes couldn't be saved", refused);
            TestPlayer.Run("click Save a copy", "frames 200");
            string copy = System.Text.RegularExpressions.Regex.Matches(http.GetStringAsync(api + "/me/jigs/v2").Result, "\"Id\":\"(\\w+)\"").Select(m => m.Groups[1].Value).Single(j => j != id);
            string data = http.GetStringAsync(api + "/jigs/v4/" + copy).Result;
            Assert.Contains("\"StageInstructions\":\"Fit B\"", data);
            Assert.Contains("\"ProjectName\":\"Fit B (copy)\"", data);
        }

        // Optimising a paid team's jig (MOVO) sends MovoFilter's report on the model's parts, with its counts before and after.
        [Fact]
        public void OptimisingAPaidTeamsJigSendsMovoFiltersReportWithItsPartCounts()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("h28movo@x.com");
            CreateWithCube("h28movo");
            string sent = TestPlayer.Run("click NavigationBar UI Toolkit/SettingsToggle", "frames 30", "click OptimizeSwitch", "frames 300");
            Assert.Contains("PUT /me/jigs/v2/" + DataManager.JigMetaData.Id + "/movo -> 200", sent);
            Assert.Contains("MovoUploadComplete?ver=1.0.0&meta=p1,0&meta=p2,2&meta=p3,2", sent);   // the cube's two parts, none merged
        }

        // A newer version told to the server (as its admin would) shows the update popup at the start; "Update now" opens the download.
        [Fact]
        public void ANewerAppVersionShowsTheUpdatePopupWhoseUpdateNowOpensTheDownload()
        {
            TestPlayer.Fresh();
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            using var http = new HttpClient();
            string sent = http.PostAsync(api + "/appversions/v1", new StringContent("{\"Application\":\"quanoren-desktop\",\"Platform\":\"win\",\"Name\":\"9.0.0\",\"SupportEnd\":\"2099-01-01T00:00:00Z\"}")).Result.Content.ReadAsStringAsync().Result;
            try
            {
                TestPlayer.Start();
                Assert.Contains("Header/Title: New update available", TestPlayer.Run("frames 60", "screen"));
                Assert.Contains("OpenURL: https://link.example/e/download-desktop", TestPlayer.Run("click Update now"));
            }
            finally
            {
                http.DeleteAsync(api + "/appversions/v1/" + System.Text.Json.JsonDocument.Parse(sent).RootElement.GetProperty("ID").GetInt32()).Wait();
            }
        }
    }
}
