using QuanoRen.UI;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuanoRen.Tests
{
    public class PropertiesPanelTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/", Panel = "AdvancedTools UI Toolkit/Panel/";

        // Signs in, creates a jig, adds a text box from the add menu (which selects it) and opens the properties panel
        // as its button in the workspace does (the scene wires that button; see the README).
        static string TextBoxWithPropertiesPanel(string email)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120",
                "click AddToggle", "frames 10", "click TextItem", "frames 60");
            UIController.Instance.MainCanvasController.WorkspaceController.OnDisplayAdvancedToolPanelButtonClicked();
            return TestPlayer.Run("frames 60", "screen");
        }

        [Fact]
        public void ATextBoxFromTheAddMenuIsSelectedAndThePanelShowsItsObjectTabWithTheProTagOnTheFreePlan()
        {
            string screen = TextBoxWithPropertiesPanel("h14panel@x.com");
            Assert.Equal(1, SelectionManager.Instance.SelectionCount);
            Assert.EndsWith("_InnerParent", SelectionManager.Instance.SelectedElement.name);
            AdvancedToolsPanel panel = UIManager.Instance.AdvancedTools;
            Assert.True(panel.IsOn);
            Assert.Equal(AdvancedToolsMode.Object, panel.CurrentMode);
            Assert.Contains(Panel + "Title: Object properties", screen);
            Assert.Contains(Panel + "SubtitleRow/Subtitle: Text", screen);
            Assert.Contains(Panel + "Body/TransformSection/PositionField/TextField: 0.276", screen);
            Assert.Contains(Panel + "Body/TransformSection/ScaleField/TextField: 100%", screen);
            // The free team's plan does not hold the property panel: the Pro tag and the upgrade banner show and the
            // transform cannot be edited; the banner leads to the upgrade popup.
            Assert.False(AccountManager.Instance.IsPropertyPanelAllowed);
            Assert.False(panel.Q("ProTag").ClassListContains("jig-panel--hidden"));
            Assert.False(panel.Q("UpgradeBanner").ClassListContains("jig-panel--hidden"));
            Assert.False(panel.Q("TransformSection").enabledSelf);
            TestPlayer.Run("click UpgradeBanner", "frames 60");
            Assert.True(UIController.Instance.MainCanvasController.GenericUpgradeDriverPopupController.gameObject.activeInHierarchy);

            Assert.Contains("Analytics: PropertyPanelHidden", TestPlayer.Run("click Panel/CloseButton", "frames 60"));
            Assert.False(panel.IsOn);
            Assert.False(UIController.Instance.MainCanvasController.WorkspaceController.AdvancedToolsEnabled);
        }
    }
}
