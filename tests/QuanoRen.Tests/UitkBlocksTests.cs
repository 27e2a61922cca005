using QuanoRen.UI;
using Xunit;

namespace QuanoRen.Tests
{
    public class UitkBlocksTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/", Drawer = "Layer-Base/DrawerClip/Drawer/";

        // The share popup opened from the settings drawer covers the drawer while it lives, and the colour picker the
        // drawer anchored goes with it; once the popup closes, the drawer comes back.
        [Fact]
        public void TheShareFromTheSettingsDrawerCoversItAndItsColourPickerUntilItCloses()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField uitk1@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click BarGlow/SettingsToggle", "frames 30", "click BackgroundColourSwatch", "frames 30");
            var picker = UIController.Instance.MainCanvasController.GenericColorPicker;
            Assert.True(picker.gameObject.activeSelf);

            string covered = TestPlayer.Run("click Drawer/ShareButton", "frames 120", "screen");
            Assert.Contains("SharingPanelController/JigVisibilityDropdown/Label: Private", covered);
            Assert.DoesNotContain(Drawer + "ShareButton/Label: Share", covered);
            Assert.False(picker.gameObject.activeSelf);

            string back = TestPlayer.Run("click SharingPanelController/BackgroundButton", "frames 60", "screen");
            Assert.DoesNotContain("SharingPanelController/JigVisibilityDropdown", back);
            Assert.Contains(Drawer + "ShareButton/Label: Share", back);
        }

        // A popup shows only the parts it is set up with: the storage limit's warning without the checkbox it did not ask for,
        // and the next popup (the home button's save prompt) neither that warning nor a checkbox.
        [Fact]
        public void APopupShowsOnlyItsOwnPartsAndTheStorageWarningDoesNotComeBackInTheNext()
        {
            TestPlayer.Start();
            int team = QuanoRen.Server.Host.SetTeamStorageLimit("uitk2full@x.com", 1);
            QuanoRen.Server.Host.AddLibraryModel(team, "Uitk2 Big", "tenant", "big.glb", new byte[1024 * 1024], null);
            RibbonTests.OpenWorkspace("uitk2full");
            string full = TestPlayer.Run("click AddToggle", "frames 30", "click ImportCadItem", "frames 10", "screen");
            Assert.Contains("WarningText: You current plan is limited to 1", full);
            Assert.DoesNotContain("CheckboxLabel", full);

            string next = TestPlayer.Run("click Buttons/OK", "frames 30", "click NavigationBar UI Toolkit/HomeButton", "frames 30", "screen");
            Assert.Contains("Title: Do you want to save your changes?", next);
            Assert.DoesNotContain("WarningText", next);
            Assert.DoesNotContain("CheckboxLabel", next);
        }
    }
}
