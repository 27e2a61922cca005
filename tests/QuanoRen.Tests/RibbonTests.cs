using System.Linq;
using System.Reflection;
using QuanoRen.UI;
using Xunit;

namespace QuanoRen.Tests
{
    // The step ribbon of the workspace (issue 15), reached from the sign-in screen.
    public class RibbonTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";
        const string Ribbon = "StageRibbonPanelController/";
        const string Tile = Ribbon + "Content/StepTile(Clone)/";

        // Signs in as the user, creates a jig and wires what the scene's inspector wires to handlers of other names:
        // the add button calls OnClickAddStageButton(true), the edit toggle OnEditToggleValueChanged.
        static StageRibbonPanelController OpenWorkspace(string user)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            StageRibbonPanelController ribbon = UIController.Instance.MainCanvasController.StageRibbonPanelController;
            ribbon.AddStepButton.onClick.AddListener(() => ribbon.OnClickAddStageButton(true));
            var edit = (SimpleToggleV2)typeof(StageRibbonPanelController).GetField("_editButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ribbon);
            edit.onValueChanged.AddListener(ribbon.OnEditToggleValueChanged);
            return ribbon;
        }

        static string[] Numbers(StageRibbonPanelController ribbon) => ribbon.Buttons.Select(t => t.GetComponentInChildren<TMPro.TextMeshProUGUI>().text).ToArray();

        [Fact]
        public void AddStepsGoToAStepByItsTileAndDuplicateATileInEditMode()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("h15ribbon");
            StageManager steps = StageManager.Instance;
            Assert.Contains(Tile + "Text: 1", TestPlayer.Run("screen"));

            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60");
            Assert.Equal((3, 2), (steps.StageCount, steps.CurrentStageIndex));
            Assert.Equal(new[] { "1", "2", "3" }, Numbers(ribbon));

            TestPlayer.Run($"click {Tile}TileButton", "frames 60");
            Assert.Equal(0, steps.CurrentStageIndex);

            // Edit mode shows each tile's remove and duplicate buttons; duplicating the first step inserts its copy after it.
            TestPlayer.Run($"click {Ribbon}EditButton", "frames 60");
            Assert.True(ribbon.IsRemovingTile);
            TestPlayer.Run($"click {Tile}DuplicateButton", "frames 60");
            Assert.Equal((4, 1), (steps.StageCount, steps.CurrentStageIndex));
            Assert.Equal(new[] { "1", "2", "3", "4" }, Numbers(ribbon));
        }
    }
}
