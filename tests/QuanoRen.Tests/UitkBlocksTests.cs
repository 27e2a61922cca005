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
    }
}
