using System.IO;
using QuanoRen.Actions;
using Xunit;

namespace QuanoRen.Tests
{
    // The staff's actions on a step's model, and the rules of a step animation (an animation group) made from the properties panel's Steps tab.
    public class ActionsStepsTests
    {
        const string Ribbon = "StageRibbonPanelController/";
        const string Tile = Ribbon + "Content/StepTile(Clone)/";

        [Fact]
        public void AnAnimationCannotStartOnTheLastStep()
        {
            RibbonTests.OpenWorkspace("steps27last");
            string tab = TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", "click DisplayAdvancedToolsPanelButton", "frames 30", "screen");
            Assert.Contains("An animation can't start on the last step. Select an earlier step.", tab);

            TestPlayer.Run("click StepAnimationAddButton", "frames 30");
            Assert.Empty(DataManager.Instance.JigData.JigStageData.AnimationGroups);
        }

        // Deleting the first step of a two-step animation leaves it one step: it is dropped.
        [Fact]
        public void DeletingAStepOfATwoStepAnimationDropsIt()
        {
            RibbonTests.OpenWorkspace("steps27delete");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60", $"click {Tile}TileButton", "frames 60",
                "click DisplayAdvancedToolsPanelButton", "frames 30", "click StepAnimationAddButton", "frames 60");
            var groups = DataManager.Instance.JigData.JigStageData.AnimationGroups;
            Assert.Single(groups);

            // Making it put the ribbon in edit mode, where each tile shows its remove button.
            TestPlayer.Run($"click {Tile}RemoveButton", "frames 60");
            Assert.Equal(2, StageManager.Instance.StageCount);
            Assert.Empty(groups);
        }

        // The staff's actions panel (the staff menu's Actions, for the QuanoRenStaff team) puts a link on the selected model
        // for every step, and its remove-all-links button takes it off every step again.
        [Fact]
        public void TheStaffActionsPanelAddsALinkToTheSelectionAndRemovesAllLinks()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamName("steps27staff@x.com", "QuanoRenStaff");
            string cube = Path.Combine(Path.GetTempPath(), "steps27staff-cube.glb");
            File.WriteAllBytes(cube, EditingViewTests.CubeGlb());
            RibbonTests.OpenWorkspace("steps27staff");
            TestPlayer.Run("click AddToggle", "frames 5", $"pick {cube}", "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120");
            UnityEngine.GameObject model = SelectionManager.Instance.SelectedElement;
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60");

            TestPlayer.Run("click StaffToggle", "frames 10", "click ActionsItem", "frames 10", "type ActionsPanelController/TargetUrl https://vendor.example/manual",
                "click ActionsPanelController/AllStagesToggle", "click ActionsPanelController/OkButton", "frames 10");
            Assert.Single(AppActionManager.Instance.GetActions<GoToUrlAction>(model, StageManager.Instance.CurrentStage));

            TestPlayer.Run("click StaffToggle", "frames 10", "click ActionsItem", "frames 10", "click ActionsPanelController/RemoveAllUrlActionsButton", "frames 10");
            Assert.Empty(AppActionManager.Instance.GetActions<GoToUrlAction>(model, StageManager.Instance.CurrentStage));
            Assert.Empty(StageManager.Instance.GetElementDataForStage(model, StageManager.Instance.Stages[0]).Actions);
        }
    }
}
