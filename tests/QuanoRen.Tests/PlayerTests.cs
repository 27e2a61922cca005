using System;
using System.IO;
using System.Linq;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void PlayerStartsTheAppOnTheSignInScreenAndQuits()
        {
            TestPlayer.Start();
            int before = Time.frameCount;
            string screen = TestPlayer.Run("frames 300", "screen");
            Assert.Equal(before + 300, Time.frameCount);
            Assert.DoesNotContain("Exception:", screen);
            Assert.Contains("SignUpOverlay/SignupPanelController/PageHeaderText: Log in with your QuanoRen account", screen);
            Assert.Contains("SignUpOverlay/SignupPanelController/SubmitButton: Login", screen);
            Assert.False(Runner.QuitRequested);
            TestPlayer.Run("quit");
            Assert.True(Runner.QuitRequested);
        }

        const string SignIn = "SignUpOverlay/SignupPanelController/";

        // The pipeline's metadata gives a part the preset its material's name names: a "JIG_Unlit" part takes the scene's Unlit material.
        [Fact]
        public void ImportedPartOfAJigUnlitMaterialTakesTheUnlitMaterial()
        {
            TestPlayer.Start();
            byte[] triangle = EditingImportTests.TriangleGlb();
            string json = System.Text.Encoding.ASCII.GetString(triangle, 20, BitConverter.ToInt32(triangle, 12)).Replace("\"Red\"", "\"JIG_Unlit\"");
            string path = Path.Combine(Path.GetTempPath(), "h29unlit.glb");
            File.WriteAllBytes(path, UITestKit.Glb(json.TrimEnd(), new ushort[] { 0, 1, 2 }, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }));
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29unlit@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton",
                "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click AddToggle", "frames 5", $"pick {path}",
                "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 300");
            var part = ElementManager.Instance.JigElements.Single(e => e.CompareTag("element")).GetComponentInChildren<RenderedElement>(true);
            Assert.Equal(3, part.CurrentMaterialID);
        }

        // What the app copies is shown, and is on the one clipboard: the share popup's copied link.
        [Fact]
        public void ACopiedShareLinkIsShownAndOnTheClipboard()
        {
            TestPlayer.Start();
            string copied = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29copy@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton",
                "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click BarGlow/SettingsToggle", "frames 10", "click Drawer/ShareButton",
                "frames 120", "click MainCanvasController/SharingPanelController/ShareLinkButton", "frames 10", "screen");
            Assert.Contains("Copied to the clipboard: " + DataManager.JigMetaData.DeeplinkURL + "&r=1", copied);
            Assert.Equal(DataManager.JigMetaData.DeeplinkURL + "&r=1", GUIUtility.systemCopyBuffer);
            Assert.DoesNotContain("Oops", copied);   // the popup's error label shows only with its error panel
        }

        // The Player plays as the device its setting names: a phone shows home's phone bar.
        [Fact]
        public void PlayingAsAPhoneShowsThePhoneLayout()
        {
            Environment.SetEnvironmentVariable("QUANOREN_PLATFORM", "IPhonePlayer");
            try
            {
                TestPlayer.Start();
                string home = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29phone@x.com", $"type {SignIn}PasswordInputField secret",
                    $"click {SignIn}SubmitButton", "frames 300", "screen");
                Assert.True(Application.isMobilePlatform);
                Assert.Contains("HomeBarPanelController_IPHONE/TenantNameLabel: h29phone's team", home);
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUANOREN_PLATFORM", null);
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        // A slider takes the pointer: pressed and dragged, its value is where the pointer is along it. The colour picker's
        // hue slider spans 100 across its middle: 30 right of it turns red's hue 80% round.
        [Fact]
        public void DraggingTheColourPickersHueSliderTurnsTheHue()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29hue@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton",
                "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120", "click NavigationBar UI Toolkit/SettingsToggle", "frames 30",
                "click BackgroundColourSwatch", "frames 30", "type HexInputField #ff0000", "frames 10", "press GenericColorPicker/ColorSlider", "move 30 0", "release", "frames 5");
            Assert.Equal(Color.HSVToRGB(0.8f, 1f, 1f), UIController.Instance.MainCanvasController.GenericColorPicker.Color);
        }

        // A control field is its owner's own: the workspace's advanced-tools button shows in the workspace, not the legacy bar's toggle.
        [Fact]
        public void TheWorkspacesAdvancedToolsButtonIsItsOwn()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29tools@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton",
                "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            var workspace = UIController.Instance.MainCanvasController.WorkspaceController;
            Assert.True(workspace.DisplayAdvancedToolsPanelButton.transform.IsChildOf(workspace.transform));
            Assert.True(workspace.DisplayAdvancedToolsPanelButton.gameObject.activeInHierarchy);
        }

        // Panels a user does not see print nothing: a paid team's home shows no Team tab, second options panel, about-you
        // form or hidden upgrade button's label.
        [Fact]
        public void HomeShowsOnlyWhatAUserSees()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("h29home@x.com");
            string home = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h29home@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "screen");
            Assert.Contains("HomeBarPanelController_IPAD/TenantNameLabel: h29home's team", home);
            foreach (string hidden in new[] { "TeamPanelController", "HomePanelController/AppOptionsPanelController", "UserInfoFormController", "UpgradeButtonLabel" })
                Assert.DoesNotContain(hidden, home);
        }
    }
}
