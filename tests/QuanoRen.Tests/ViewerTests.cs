using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class ViewerTests
    {
        const string Hud = "ArUIPanelController/";
        const string SignIn = "SignUpOverlay/SignupPanelController/";

        // A jig someone else made, on the server, shared with anyone who has its link.
        static string OthersJig(string owner, string name, int steps = 2)
        {
            using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("QUANOREN_API_URL")) };
            var token = JsonNode.Parse(http.PostAsync("/oauth/token", new StringContent("{\"username\":\"" + owner + "\",\"password\":\"x\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["access_token"].ToString();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return JsonNode.Parse(http.PostAsync("/me/jigs/v4", new StringContent("{\"JigMetaData\":{\"ProjectName\":\"" + name + "\"},\"JigStageData\":{\"Stages\":[" + string.Join(",", System.Linq.Enumerable.Repeat("{}", steps)) + "]}}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["id"].ToString();
        }

        // The viewer signs in and opens that jig by its link.
        static void ViewOthersJig(string owner, string name, string viewer, int steps = 2)
        {
            TestPlayer.Start();
            string id = OthersJig(owner, name, steps);
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {viewer}", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                $"link quanoren://open?jig={id}", "frames 120");
        }

        [Fact]
        public void AJigOpenedByItsLinkIsViewedFlatOnADesktopWithTheHudsStepsAndBackGoesHome()
        {
            TestPlayer.Start();
            string id = OthersJig("h19maker@x.com", "Pump");
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h19viewer@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            string viewer = TestPlayer.Run($"link quanoren://open?jig={id}", "frames 120", "screen");
            var game = GameManager.Instance;
            Assert.True(game.IsJigLoaded && game.ViewOnly);
            Assert.Equal(GameManager.AppView.View, game.CurrentView);
            Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
            Assert.Contains("ArUIPanelController/StageCountLabel: 1 of 2", viewer);

            Assert.Contains("ArUIPanelController/StageCountLabel: 2 of 2", TestPlayer.Run($"click {Hud}NextButton", "frames 60", "screen"));
            Assert.Contains("ArUIPanelController/StageCountLabel: 1 of 2", TestPlayer.Run($"click {Hud}PreviousButton", "frames 60", "screen"));

            string home = TestPlayer.Run($"click {Hud}BackButton", "frames 120");
            Assert.Contains("Analytics: JigViewed", home);
            Assert.Equal(ARManager.ViewingMode.Off, ARManager.Instance.CurrentMode);
            Assert.Equal(GameManager.AppView.Home, game.CurrentView);
            Assert.False(game.IsJigLoaded);
        }

        [Fact]
        public void TheHudsOpenInVisionProShowsItsPopupWhoseCloseButtonHidesIt()
        {
            ViewOthersJig("view21_maker@x.com", "Valve", "view21_viewer@x.com");
            string popup = TestPlayer.Run($"click {Hud}OpenInAVPButton", "frames 30", "screen");
            Assert.Contains("OpenInAvpPopupController/TitleLabel: Open this Jig on Apple Vision Pro", popup);
            string closed = TestPlayer.Run("click OpenInAvpPopupController/CloseButton", "frames 30", "screen");
            Assert.False(QuanoRen.UI.UIController.Instance.MainCanvasController.OpenInAvpPopupController.gameObject.activeSelf);
            Assert.DoesNotContain("OpenInAvpPopupController", closed);
        }

        // HD graphics chosen in the app options is applied at the next start.
        [Fact]
        public void TheHdGraphicsPreferenceIsAppliedAtStart()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField view27_hd@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "click GraphicsSettingsSwitch", "frames 30", "click Ok", "frames 30");
            Runner.Reset();
            Runner.Start(System.Reflection.Assembly.Load("QuanoRen"));
            TestPlayer.Run("frames 10");
            Assert.Equal(QuanoRen.Core.GraphicsQuality.High, QuanoRen.Core.SettingsManager.Graphics.CurrentQuality);
        }

        // On a device the viewer starts in AR (the stand-in's session) at the AR frame rate; the viewing-mode button
        // switches to flat at the standard rate and back.
        [Fact]
        public void OnADeviceTheViewerStartsInARAndTheViewingModeButtonSwitchesToFlatAndBack()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                ViewOthersJig("h19maker@x.com", "Valve", "h19device@x.com");
                Assert.Equal(ARManager.ViewingMode.AR, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.TARGET_AR_FRAME_RATE, Application.targetFrameRate);
                // The session tracks, so the camera's AR background is on and the permission popup is done with.
                Assert.True(GameManager.Instance.MainCamera.GetComponent<QuanoRen.AR.JigARCameraBackground>().enabled);
                Assert.False(ARManager.Instance.WillShowCameraPermissionPopup);

                TestPlayer.Run($"click {Hud}ViewingModeButton", "frames 30");
                Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.TARGET_STANDARD_FRAME_RATE, Application.targetFrameRate);
                // Placed in the flat view, the HUD keeps the viewing-mode button among its options.
                Assert.True(ARManager.Instance.IsJigPlaced);
                TestPlayer.Run($"click {Hud}OptionsToggleButton", "frames 30", "click ArOptionsCanvasGroup/ViewingModeButton", "frames 30");
                Assert.Equal(ARManager.ViewingMode.AR, ARManager.Instance.CurrentMode);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }
            // On a device whose camera permission is not granted, the AR view closes again and its alert tells the
        // user where to grant it.
        [Fact]
        public void OnADeviceWithoutCameraPermissionTheViewerLeavesARAndShowsItsAlert()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            GetCheckCameraPermissionPlugin.Granted = false;
            try
            {
                TestPlayer.Start();
                string id = OthersJig("h20bmaker@x.com", "Gate");
                TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h20bnocamera@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
                string alert = TestPlayer.Run($"link quanoren://open?jig={id}", "frames 240", "screen");
                Assert.Contains("QuanoRen needs access to your camera", alert);
                Assert.Equal(ARManager.ViewingMode.Off, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.AppView.Home, GameManager.Instance.CurrentView);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
                GetCheckCameraPermissionPlugin.Granted = true;
            }
        }
            // A jig being edited is previewed flat from the bar's View Jig menu; the HUD's back returns to editing it.
        [Fact]
        public void AWorkspaceJigIsPreviewedFlatFromTheViewJigMenuAndBackReturnsToEditing()
        {
            const string Bar = "NavigationBar UI Toolkit/";
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h20bpreview@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 200", $"click {Bar}AddToggle", "frames 10", $"click {Bar}TextItem", "frames 60");
            TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 20", $"click {Bar}PreviewItem", "frames 120");
            var game = GameManager.Instance;
            Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
            Assert.Equal(GameManager.AppView.View, game.CurrentView);

            Assert.Contains("Analytics: JigViewed", TestPlayer.Run($"click {Hud}BackButton", "frames 120"));
            Assert.Equal(ARManager.ViewingMode.Off, ARManager.Instance.CurrentMode);
            Assert.Equal(GameManager.AppView.Edit, game.CurrentView);
            Assert.True(game.IsJigLoaded && !game.ViewOnly);
        }
            // Without human segmentation (no occlusion subsystem here), the options panel turns occlusion off at start,
        // saves it and hides its switch.
        [Fact]
        public void WhereSegmentationIsNotSupportedOcclusionIsSavedOffAndItsSwitchHidden()
        {
            TestPlayer.Fresh();
            PlayerPrefs.SetInt("occlusionEnabled", 1);
            Runner.Start(System.Reflection.Assembly.Load("QuanoRen"));
            TestPlayer.Run("frames 10", "click HomeBarPanelController_IPAD/AppOptionsButton", "frames 10");   // the app options check it when first opened
            Assert.False(ARManager.Instance.OcclusionEnabled);
            Assert.Equal(0, PlayerPrefs.GetInt("occlusionEnabled"));
            var options = QuanoRen.UI.UIController.Instance.MainCanvasController.HomePanelController.AppOptionsPanelController;
            Assert.False(((Component)typeof(QuanoRen.UI.AppOptionsPanelController).GetField("_arOcclusionSwitch", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(options)).gameObject.activeSelf);
        }
            // The owner of a free team viewing their own jig is offered the upgrade from its fifth step on; its button
        // opens the plan comparison.
        [Fact]
        public void AFreeTeamsOwnerViewingTheirOwnJigIsOfferedTheUpgradeFromItsFifthStep()
        {
            TestPlayer.Start();
            string id = OthersJig("h20bowner@x.com", "Five", 6);
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h20bowner@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                $"link quanoren://open?jig={id}", "frames 120", $"click {Hud}NextButton", "frames 30", $"click {Hud}NextButton", "frames 30", $"click {Hud}NextButton", "frames 30");
            Assert.DoesNotContain("Unlock premium features", TestPlayer.Run("screen"));
            string fifth = TestPlayer.Run($"click {Hud}NextButton", "frames 60", "screen");
            Assert.Contains("5 of 6", fifth);
            Assert.Contains("ViewerUpgradePopupController/Text: Unlock premium features like web embedding, teams, and larger files.", fifth);
            Assert.Contains("Analytics: ViewerEventUpgradePopupShown", fifth);
            string driver = TestPlayer.Run("click ViewerUpgradePopupController/Button", "frames 60", "screen");
            Assert.Contains("Analytics: ViewerEventPopupUpgradeClicked", driver);
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", driver);
            // The upgrade popup's Talk to us books a demo and its link compares the plans.
            string links = TestPlayer.Run("click GenericUpgradeDriverPopupController/TalkToUsButton", "click GenericUpgradeDriverPopupController/ComparePlansLink");
            Assert.Contains("OpenURL: https://link.vendor.example/e/book-a-demo", links);
            Assert.Contains("OpenURL: https://www.vendor.example/pricing", links);
        }

        // The owner viewing their own jig shares it from the HUD's share button.
        [Fact]
        public void TheHudsShareButtonOpensTheSharePopupForTheOwnersJig()
        {
            ViewOthersJig("view27owner@x.com", "Mine", "view27owner@x.com");
            string shared = TestPlayer.Run($"click {Hud}ShareJigButton", "frames 60", "screen");
            Assert.Contains("MainCanvasController/SharingPanelController/JigVisibilityDropdown/Label: Anyone with the link", shared);
            Assert.Contains("Analytics: ShareButtonClicked", shared);
        }

        // On the desktop the HUD's small QR code opens the centre one for a phone; closed, its button brings the small one back.
        [Fact]
        public void TheSmallQRCodeOpensTheCentreCodeAndClosedItsButtonBringsItBack()
        {
            ViewOthersJig("view27maker@x.com", "Code", "view27qr@x.com");
            string centre = TestPlayer.Run($"click {Hud}SmallQRCode/OpenCentreQRCodePanel", "frames 30", "screen");
            Assert.Contains("QrCodePopupController/DescriptionLabel: Scan the QR code with your device to view your Jig in AR", centre);
            Assert.Contains("Analytics: ViewQRCodeInARClicked", TestPlayer.Run($"click {Hud}SmallQRCode/CloseSmallQRButton", $"click {Hud}SmallQRCode/QRCodeButton", "frames 30"));
            Assert.Null(Runner.FindObject(Hud + "SmallQRCode/QRCodeButton"));
        }

        // The explode toggle among the HUD's options shows the explode slider.
        [Fact]
        public void TheHudsExplodeToggleShowsTheExplodeSlider()
        {
            ViewOthersJig("view27maker@x.com", "Apart", "view27explode@x.com");
            var slider = Runner.FindObject(Hud + "ExplodeJigSliderCanvasGroup").GetComponent<CanvasGroup>();
            TestPlayer.Run($"click {Hud}OptionsToggleButton", "frames 30");
            Assert.Equal(0f, slider.alpha);
            TestPlayer.Run($"click {Hud}ExplodeJigToggleButton", "frames 30");
            Assert.Equal(1f, slider.alpha);
            Assert.True(slider.interactable);
        }

        // The HUD's options button opens the options (faded in, the step controls out of the way) and closes them again.
        [Fact]
        public void TheHudsOptionsButtonOpensAndClosesTheOptions()
        {
            ViewOthersJig("view3maker@x.com", "Options", "view3options@x.com");
            var hud = QuanoRen.UI.UIController.Instance.MainCanvasController.ARUIPanelController;
            T Field<T>(string name) => (T)typeof(QuanoRen.UI.ARUIPanelController).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hud);
            TestPlayer.Run($"click {Hud}OptionsToggleButton", "frames 30");
            Assert.Equal(1f, Field<CanvasGroup>("_arOptionsCanvasGroup").alpha);
            Assert.False(Field<GameObject>("_stepsPanel").activeSelf);
            TestPlayer.Run($"click {Hud}OptionsToggleButton", "frames 30");
            Assert.Equal(0f, Field<CanvasGroup>("_arOptionsCanvasGroup").alpha);
            Assert.True(Field<GameObject>("_stepsPanel").activeSelf);
        }

        // On a device the AR view shows the plane marker on the floor the session found under the screen's centre; a tap
        // there places the jig on it and the HUD is told; its reposition panel then opens and hides.
        [Fact]
        public void OnADeviceATapPlacesTheJigOnTheFloorUnderTheMarker()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                ViewOthersJig("view3maker@x.com", "Stand", "view3place@x.com");
                var ar = ARManager.Instance;
                Assert.Equal(ARManager.ViewingMode.AR, ar.CurrentMode);
                Assert.True(ar.PlaneMarkerController.IsOn);
                Assert.False(ar.IsJigPlaced);

                string placed = TestPlayer.Run($"press {Screen.width / 2} {Screen.height / 2}", "frames 1", "release", "frames 30");
                Assert.DoesNotContain("No surface", placed);
                Assert.True(ar.IsJigPlaced);
                Assert.False(ar.PlaneMarkerController.gameObject.activeSelf);
                Assert.Equal(0f, GameManager.Instance.CentreLock.transform.position.y, 3);
                Assert.Equal(ar.PlaneMarkerController.transform.position, GameManager.Instance.CentreLock.transform.position);

                // Placed, the reposition panel's button opens its arrows and its hide button closes them.
                var reposition = UnityEngine.Object.FindObjectOfType<QuanoRen.UI.ARRepositionPanelController>();
                TestPlayer.Run($"click {Hud}RepositionPanelController/RepositionButton", "frames 30");
                Assert.True(reposition.IsOn);
                TestPlayer.Run($"click {Hud}RepositionPanelController/HideButton", "frames 30");
                Assert.False(reposition.IsOn);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }
    
        // The owner's team holds more jigs than its plan allows: the viewer's HUD shows the over-limit panel, whose See pricing
        // opens the upgrade popup and whose close goes back home.
        [Fact]
        public void AJigWhoseOwnerIsOverThePlansJigLimitShowsTheOverLimitPanel()
        {
            TestPlayer.Start();
            OthersJig("view20_fullowner@x.com", "First");
            string id = OthersJig("view20_fullowner@x.com", "Second");
            QuanoRen.Server.Host.SetTeamJigLimit("view20_fullowner@x.com", 1);
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField view20_fullviewer@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            const string Panel = Hud + "ViewerFeatureGateController/JigOverLimitController/";
            Assert.Contains(Panel + "BodyText: The owner of this content has exceeded its limit of 1 Jig. If this is your Jig, delete old Jigs",
                TestPlayer.Run($"link quanoren://open?jig={id}", "frames 120", "screen"));

            string pricing = TestPlayer.Run($"click {Panel}SeePricingButton", "frames 60", "screen");
            Assert.Contains("Analytics: ViewerEventPopupUpgradeClicked", pricing);
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", pricing);
            TestPlayer.Run($"click {Panel}CloseButton", "frames 120");
            Assert.Equal(GameManager.AppView.Home, GameManager.Instance.CurrentView);
        }

        // On a device the over-limit panel offers Learn more in place of See pricing; it opens the help centre's page.
        [Fact]
        public void OnADeviceTheOverLimitPanelOffersLearnMore()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                TestPlayer.Start();
                OthersJig("view20_fullowner2@x.com", "First");
                string id = OthersJig("view20_fullowner2@x.com", "Second");
                QuanoRen.Server.Host.SetTeamJigLimit("view20_fullowner2@x.com", 1);
                TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField view20_fullviewer2@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                    $"link quanoren://open?jig={id}", "frames 120");
                const string Panel = Hud + "ViewerFeatureGateController/JigOverLimitController/";
                Assert.Contains("Nothing to click", TestPlayer.Run($"click {Panel}SeePricingButton"));
                string help = TestPlayer.Run($"click {Panel}LearnMoreButton", "frames 30");
                Assert.Contains("Analytics: PreviewGateLearnMoreClicked", help);
                Assert.Contains("https://www.company.example/help-center/create", help);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        // The owner's plan shows the first two of the jig's four steps: the banner says so, and next at the second step shows
        // the end of the preview with its See pricing (the upgrade popup) instead of moving on; a click on it brings the banner back.
        [Fact]
        public void StepsPastTheOwnersPlanLimitShowTheBannerAndThenTheEndOfThePreview()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamStepMax("view20_limitowner@x.com", 2);
            ViewOthersJig("view20_limitowner@x.com", "Long", "view20_limitviewer@x.com", 4);
            const string Banner = Hud + "ViewerFeatureGateController/PreviewBanner/";
            Assert.Contains(Banner + "HeaderText: On your current plan you can only view the first 2 steps of this Jig.", TestPlayer.Run("screen"));

            Assert.Contains("StageCountLabel: 2 of 4", TestPlayer.Run($"click {Hud}NextButton", "frames 60", "screen"));
            string end = TestPlayer.Run($"click {Hud}NextButton", "frames 60", "screen");
            Assert.Contains("StageCountLabel: 2 of 4", end);
            Assert.Contains(Banner + "HeaderText: That's the end of the preview", end);
            Assert.Contains(Banner + "ButtonLabel: See pricing", end);
            Assert.Contains("Analytics: ViewerEventUpgradePopupShown", end);

            string pricing = TestPlayer.Run($"click {Banner}ButtonContainer", "frames 30", "screen");
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", pricing);
            Assert.Contains("Analytics: ViewerEventPopupUpgradeClicked", pricing);

            string banner = TestPlayer.Run($"click {Banner}HeaderText", "frames 60", "screen");
            Assert.Contains(Banner + "HeaderText: On your current plan you can only view the first 2 steps", banner);
            Assert.DoesNotContain("end of the preview", banner);
        }
    
        // On a device the AR view takes the graphics preset's AR settings (fewer shadow cascades, lighter shadows) and the
        // flat view its normal ones.
        [Fact]
        public void OnADeviceTheARViewTakesThePresetsARSettingsAndTheFlatViewItsNormalOnes()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                ViewOthersJig("view20_presetmaker@x.com", "Lamp", "view20_presetviewer@x.com");
                var preset = QuanoRen.Core.SettingsManager.Graphics.CurrentConfiguration;
                Light light = GameManager.Instance.DirectionalLight;
                Assert.Equal(ARManager.ViewingMode.AR, ARManager.Instance.CurrentMode);
                Assert.Equal(preset.ShadowCascadesAR, QualitySettings.shadowCascades);
                Assert.Equal(preset.ShadowStrengthAR, light.shadowStrength);

                TestPlayer.Run($"click {Hud}ViewingModeButton", "frames 30");
                Assert.Equal(preset.ShadowCascades, QualitySettings.shadowCascades);
                Assert.Equal(preset.ShadowStrength, light.shadowStrength);
                Assert.NotEqual(preset.ShadowStrength, preset.ShadowStrengthAR);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        // On a device the bar's View Jig button takes the jig being edited straight into AR; the HUD's back returns to editing it,
        // the camera's AR background off and the standard frame rate back.
        [Fact]
        public void OnADeviceAWorkspaceJigPreviewedInARGoesBackToEditing()
        {
            const string Bar = "NavigationBar UI Toolkit/";
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                TestPlayer.Start();
                TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField view20_arpreview@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                    "click CreatePanelController/CreateJigButton_IPAD", "frames 200", $"click {Bar}AddToggle", "frames 10", $"click {Bar}TextItem", "frames 60");
                Assert.Contains("Analytics: ViewInARButtonClicked", TestPlayer.Run($"click {Bar}ViewJigToggle", "frames 120"));
                Assert.Equal(ARManager.ViewingMode.AR, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.AppView.View, GameManager.Instance.CurrentView);

                TestPlayer.Run($"click {Hud}BackButton", "frames 120");
                Assert.Equal(ARManager.ViewingMode.Off, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.AppView.Edit, GameManager.Instance.CurrentView);
                Assert.False(GameManager.Instance.MainCamera.GetComponent<QuanoRen.AR.JigARCameraBackground>().enabled);
                Assert.Equal(GameManager.TARGET_STANDARD_FRAME_RATE, Application.targetFrameRate);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }
    
        // The app options' HD graphics switch first warns of the cost; its Ok applies the high preset, and the switch off goes
        // back to the default one, saved for the next start.
        [Fact]
        public void TheHdGraphicsSwitchWarnsThenAppliesTheHighPresetAndOffTheDefault()
        {
            TestPlayer.Start();
            string warning = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField view20_hd@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "click GraphicsSettingsSwitch", "frames 30", "screen");
            Assert.Contains("Title: HD Graphics", warning);
            Assert.Equal(QuanoRen.Core.GraphicsQuality.Medium, QuanoRen.Core.SettingsManager.Graphics.CurrentQuality);

            TestPlayer.Run("click Ok", "frames 30");
            Assert.Equal(QuanoRen.Core.GraphicsQuality.High, QuanoRen.Core.SettingsManager.Graphics.CurrentQuality);

            TestPlayer.Run("click GraphicsSettingsSwitch", "frames 30");
            Assert.Equal(QuanoRen.Core.GraphicsQuality.Default, QuanoRen.Core.SettingsManager.Graphics.CurrentQuality);
            Assert.Equal(0, PlayerPrefs.GetInt("hdGraphics"));
        }
    }
}
