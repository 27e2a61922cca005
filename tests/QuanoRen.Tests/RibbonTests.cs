using System.Linq;
using System.Reflection;
using QuanoRen.Core.Transitions;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    // The step ribbon of the workspace, reached from the sign-in screen.
    public class RibbonTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Ribbon = "StageRibbonPanelController/";
        const string Tile = Ribbon + "Content/StepTile(Clone)/";
        const string Options = Ribbon + "TimelineOptionsPopover/";

        // Signs in as the user and creates a jig.
        internal static StageRibbonPanelController OpenWorkspace(string user)
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            return UIController.Instance.MainCanvasController.StageRibbonPanelController;
        }

        // The tiles' numbers as the ribbon shows them, left to right.
        static string[] Numbers() => TestPlayer.Run("screen").Split('\n').Where(l => l.Contains(Tile + "Text: ")).Select(l => l.Substring(l.LastIndexOf(' ') + 1).Trim()).ToArray();

        [Fact]
        public void AddStepsGoToAStepByItsTileAndDuplicateATileInEditMode()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("h15ribbon");
            StageManager steps = StageManager.Instance;
            Assert.Contains(Tile + "Text: 1", TestPlayer.Run("screen"));

            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60");
            Assert.Equal((3, 2), (steps.StageCount, steps.CurrentStageIndex));
            Assert.Equal(new[] { "1", "2", "3" }, Numbers());

            TestPlayer.Run($"click {Tile}TileButton", "frames 60");
            Assert.Equal(0, steps.CurrentStageIndex);

            // Edit mode shows each tile's remove and duplicate buttons; duplicating the first step inserts its copy after it.
            TestPlayer.Run($"click {Ribbon}EditButton", "frames 60");
            Assert.True(ribbon.IsRemovingTile);
            TestPlayer.Run($"click {Tile}DuplicateButton", "frames 60");
            Assert.Equal((4, 1), (steps.StageCount, steps.CurrentStageIndex));
            Assert.Equal(new[] { "1", "2", "3", "4" }, Numbers());
        }

        // The ribbon's selected tile is one of its steps' tiles, set when selected: the ribbon holds no tile of its own beside them.
        [Fact]
        public void TheRibbonHoldsNoTileButItsSteps()
        {
            OpenWorkspace("ribbon5stray");
            string clicked = TestPlayer.Run($"click {Ribbon}CurrentStep/DuplicateButton", "frames 60");
            Assert.Contains($"Nothing to click named {Ribbon}CurrentStep/DuplicateButton", clicked);
            Assert.Equal(1, StageManager.Instance.StageCount);
        }

        [Fact]
        public void EditModeShowsATransitionHandleBetweenTilesThatSelectsItsTransitionOrAllOfThem()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("h15handles");

            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}EditButton", "frames 60");
            var handles = ribbon.GetComponentsInChildren<TransitionHandleController>().Where(h => h.gameObject.activeInHierarchy).ToArray();
            Assert.Equal(new[] { "TransitionHandle0", "TransitionHandle1" }, handles.Select(h => h.name).ToArray());

            TestPlayer.Run($"click {Tile}TransitionHandle0", "frames 30");
            Assert.Equal(0, ribbon.TransitionSelection.SelectedIndex);
            Assert.True(handles[0].Toggle.isOn);

            TestPlayer.Run($"click {Ribbon}TimelineOptionsToggle", "frames 30", $"click {Options}SelectAllTransitionsButton", "frames 30");
            Assert.Equal(new[] { 0, 1 }, ribbon.TransitionSelection.MultiSelectedIndices);
            Assert.True(handles.All(h => h.Toggle.isOn));
        }

        [Fact]
        public void DeleteAStepFromItsTileInEditMode()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("h15delete");
            StageManager steps = StageManager.Instance;
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}EditButton", "frames 60");
            StepTileController first = ribbon.Buttons[0];

            TestPlayer.Run($"click {Tile}RemoveButton", "frames 60");
            Assert.Equal(2, steps.StageCount);
            Assert.DoesNotContain(first, ribbon.Buttons);
            Assert.True(first == null);
            Assert.Equal(new[] { "1", "2" }, Numbers());
        }

        // The timeline options' menu (in edit mode) selects all steps (also past a gap in the selection), reverses them, and sets autoplay with a delay kept within its range.
        [Fact]
        public void TheTimelineOptionsReverseTheStepsSelectThemAllAndClampTheAutoplayDelay()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon27options");
            const string field = "StageInstructionPanel_DESKTOP/InputField";
            TestPlayer.Run($"type {field} one", $"click {Ribbon}AddStepButton", "frames 60", $"type {field} two", $"click {Ribbon}AddStepButton", "frames 60",
                $"type {field} three", $"click {Ribbon}EditButton", "frames 30", "keydown LeftControl", "frames 1", $"click {Tile}TileButton", "keyup LeftControl", "frames 1");
            Assert.Equal(new[] { 0, 2 }, ribbon.StepSelection.MultiSelectedIndices.OrderBy(i => i).ToArray());
            TestPlayer.Run($"click {Ribbon}TimelineOptionsToggle", "frames 30");
            Assert.True(ribbon.transform.Find("TimelineOptionsPopover").gameObject.activeSelf);

            TestPlayer.Run($"click {Options}SelectAllStepsButton", "frames 30");
            Assert.Equal(new[] { 0, 1, 2 }, ribbon.StepSelection.MultiSelectedIndices.OrderBy(i => i).ToArray());
            TestPlayer.Run($"click {Ribbon}TimelineOptionsToggle", "frames 30", $"click {Options}ReverseTimelineButton", "frames 30");
            Assert.Equal(new[] { "three", "two", "one" }, StageManager.Instance.Stages.ConvertAll(s => s.StageInstructions));

            TestPlayer.Run($"click {Ribbon}TimelineOptionsToggle", "frames 30", $"click {Options}SetAutoplayButton", "frames 30", "type DelayInputField 90", "frames 5");
            Assert.Equal("60s", Object.FindObjectOfType<AutoPlayPopupController>().transform.Find("DelayInputField").GetComponent<TMPro.TMP_InputField>().text);
        }

        // A step's own viewpoint (made in the properties panel) shows an icon on its tile, which goes to that step and its viewpoint.
        [Fact]
        public void AStepsViewpointShowsOnItsTileWhoseIconGoesThere()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon27viewpoint");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", "click DisplayAdvancedToolsPanelButton", "frames 30", "click ViewpointCreateButton", "frames 30",
                $"click {Tile}TileButton", "frames 60");
            Assert.Equal(new[] { false, true }, ribbon.Buttons.Select(t => t.HasState(TileState.CustomViewpoint)).ToArray());

            TestPlayer.Run($"click {Tile}CustomViewpointIndicator/ViewpointButton", "frames 150");
            Assert.Equal(1, StageManager.Instance.CurrentStageIndex);
        }

        [Fact]
        public void AnAnimationGroupMadeFromTheStepsTabIsDrawnOverItsTilesAndItsPillPreviewsItsSteps()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("h15animgroup");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60", $"click {Tile}TileButton", "frames 60");
            string created = TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click StepAnimationAddButton", "frames 60", "screen");

            var group = DataManager.Instance.JigData.JigStageData.AnimationGroups.Single();
            Assert.Equal((0, 1), (group.StartStepIndex, group.EndStepIndex));
            Assert.Contains(Ribbon + "AnimationGroupOverlay/PillLayer/PillPrefab(Clone)/Label: Playthrough", created);
            Assert.Contains("AdvancedTools UI Toolkit/Panel/SubtitleRow/Subtitle: Steps 1 to 2", created);
            Assert.Single(ribbon.GetComponentsInChildren<AnimationGroupBracketController>());
            Assert.True(ribbon.IsRemovingTile);
            // The pill's play button previews the group's steps; pressed while playing, it stops.
            const string play = Ribbon + "AnimationGroupOverlay/PillLayer/PillPrefab(Clone)/PlayStopButtonBackground/HitArea";
            AnimationPreviewPlayer preview = StageManager.Instance.PreviewPlayer;
            TestPlayer.Run($"click {play}", "frames 5");
            Assert.True(preview.IsPlaying);
            TestPlayer.Run($"click {play}", "frames 5");
            Assert.False(preview.IsPlaying);

            var seen = new System.Collections.Generic.HashSet<int>();
            TestPlayer.Run($"click {play}");
            for (int i = 0; i < 12 && preview.IsPlaying; i++) { TestPlayer.Run("frames 10"); seen.Add(StageManager.Instance.CurrentStageIndex); }
            Assert.Contains(1, seen);
        }

        [Fact]
        public void ShiftClickSelectsARangeOfTilesAndCtrlClickTakesOneOut()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("h15multi");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60");
            Assert.Equal(2, ribbon.StepSelection.FocusedIndex);

            // Shift extends the selection from the focused third step to the first; Ctrl then takes the first out.
            TestPlayer.Run("keydown LeftShift", "frames 1", $"click {Tile}TileButton", "keyup LeftShift", "frames 1");
            Assert.Equal(new[] { 0, 1, 2 }, ribbon.StepSelection.MultiSelectedIndices.OrderBy(i => i).ToArray());
            TestPlayer.Run("keydown LeftControl", "frames 1", $"click {Tile}TileButton", "keyup LeftControl", "frames 1");
            Assert.Equal(new[] { 1, 2 }, ribbon.StepSelection.MultiSelectedIndices.OrderBy(i => i).ToArray());
        }

        // In edit mode a tile held and dragged past the last one is let go there: its step moves to the end, the tiles
        // are numbered again, and the bar's save keeps the new order on the server.
        [Fact]
        public void DraggingATileInEditModePastTheLastOneMovesItsStepToTheEndAndTheSaveKeepsTheOrder()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon3drag");
            const string field = "StageInstructionPanel_DESKTOP/InputField";
            TestPlayer.Run($"type {field} one", $"click {Ribbon}AddStepButton", "frames 60", $"type {field} two", $"click {Ribbon}AddStepButton", "frames 60",
                $"type {field} three", $"click {Ribbon}EditButton", "frames 30");
            StepTileController first = ribbon.Buttons[0];

            string dragged = TestPlayer.Run($"press {Tile}TileButton", "frames 2", "move 1800 100", "frames 10", "release", "frames 60");
            Assert.Contains("Analytics: StageTileDragged", dragged);
            Assert.Equal(new[] { "two", "three", "one" }, StageManager.Instance.Stages.ConvertAll(s => s.StageInstructions));
            Assert.Same(first, ribbon.Buttons[2]);
            Assert.Equal(new[] { "1", "2", "3" }, Numbers());

            Assert.Contains("Jig saved successfully", TestPlayer.Run("click NavigationBar UI Toolkit/SaveButton", "frames 120"));
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, System.Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/jigs/v4/{DataManager.JigMetaData.Id}");
            request.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            string jig = new System.Net.Http.HttpClient().Send(request).Content.ReadAsStringAsync().Result;
            int two = jig.IndexOf("\"StageInstructions\":\"two\""), three = jig.IndexOf("\"StageInstructions\":\"three\""), one = jig.IndexOf("\"StageInstructions\":\"one\"");
            Assert.True(two >= 0 && two < three && three < one, jig);
        }

        // The plan's step limit is the team's subscription as the server answers it (set here through the server's own
        // call): a tile past it is locked, with its own preview gate shown.
        [Fact]
        public void TilesPastTheTeamPlansStepLimitAreLocked()
        {
            TestPlayer.Fresh();   // the server stand-in starts with the test player
            QuanoRen.Server.Host.SetTeamStepMax("ribbon3limit@x.com", 2);
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon3limit");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60");

            Assert.Equal(2, AccountManager.Instance.CurrentTenant.Subscription.ViewJigStepMax);
            Assert.Equal(new[] { false, false, true }, ribbon.Buttons.Select(t => t.HasState(TileState.Lock)).ToArray());
            var gate = typeof(StepTileController).GetField("_previewGateIndicator", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(new[] { false, false, true }, ribbon.Buttons.Select(t => ((Component)gate.GetValue(t)).gameObject.activeSelf).ToArray());
        }

        // With the properties panel open, a transition handle's click shows
        // the Transition tab, whose Autoplay switch turns that transition to autoplay and back to manual.
        [Fact]
        public void ATransitionHandleOpensTheTransitionTabWhoseSwitchTurnsItToAutoplayAndBackToManual()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon3autoplay");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}EditButton", "frames 60");
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton");
            var overrides = DataManager.Instance.JigData.JigStageData.TransitionOverrides;

            string tab = TestPlayer.Run("frames 30", $"click TransitionHandle1", "frames 30", "screen");
            Assert.Contains("AdvancedTools UI Toolkit/Panel/Title: Transition", tab);
            Assert.Contains("AdvancedTools UI Toolkit/Panel/SubtitleRow/Subtitle: From step 2 to 3", tab);
            TestPlayer.Run("click AutoplaySwitch", "frames 30");
            Assert.Equal("autoplay", overrides["1"].Trigger);
            Assert.False(overrides.ContainsKey("0"));
            TestPlayer.Run("click AutoplaySwitch", "frames 30");
            Assert.Equal("manual", overrides["1"].Trigger);
        }

        // A new animation group opens in the Animation tab: its type chosen there is what its pill shows, and its delete
        // button removes the group with its bracket and pill.
        [Fact]
        public void AnAnimationGroupsTypeIsChangedInItsTabAndItsDeleteButtonRemovesIt()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon3grouptype");
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"click {Ribbon}AddStepButton", "frames 60", $"click {Tile}TileButton", "frames 60");
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click StepAnimationAddButton", "frames 60");
            var groups = DataManager.Instance.JigData.JigStageData.AnimationGroups;

            string loop = TestPlayer.Run("click AnimationTypeDropdown/Field", "click AnimationTypeDropdown/Menu/Option1", "frames 30", "screen");
            Assert.Equal(("loop", -1), (groups.Single().DisplayType, groups.Single().RepeatCount));   // a loop repeats until stopped
            Assert.Contains(Ribbon + "AnimationGroupOverlay/PillLayer/PillPrefab(Clone)/Label: Loop", loop);

            string deleted = TestPlayer.Run("click AnimationDeleteButton", "frames 60", "screen");
            Assert.Empty(groups);
            Assert.DoesNotContain("PillPrefab(Clone)", deleted);
            Assert.Empty(ribbon.GetComponentsInChildren<AnimationGroupBracketController>());
        }

        [Fact]
        public void UndoingAcrossStepsGoesBackToTheStepOfTheRecordedChangeAndRedoReturns()
        {
            StageRibbonPanelController ribbon = OpenWorkspace("ribbon4undo");
            const string field = "StageInstructionPanel_DESKTOP/InputField";
            TestPlayer.Run($"click {Ribbon}AddStepButton", "frames 60", $"type {field} second", "key Return", "frames 30",
                $"click {Tile}TileButton", "frames 60", $"type {field} first", "key Return", "frames 30");
            var stages = StageManager.Instance;
            Assert.Equal(new[] { "first", "second" }, stages.Stages.Select(s => s.StageInstructions).ToArray());

            // The first undo takes back step 1's text; the change before it was made on step 2, so the second (Ctrl+Z) goes
            // there as a click on its tile does: its tile selected, the properties panel's title on it.
            string undone = TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click NavigationBar UI Toolkit/UndoButton", "frames 5",
                "keydown LeftControl", "key Z", "keyup LeftControl", "frames 30", "screen");
            Assert.Equal(1, stages.CurrentStageIndex);
            Assert.Same(ribbon.Buttons[1], ribbon.CurrentStep);
            Assert.Contains("AdvancedTools UI Toolkit/Panel/SubtitleRow/Subtitle: Step 2", undone);
            Assert.Equal(string.Empty, stages.Stages[0].StageInstructions);

            TestPlayer.Run("click NavigationBar UI Toolkit/RedoButton", "frames 30", "click NavigationBar UI Toolkit/RedoButton", "frames 30");
            Assert.Equal(0, stages.CurrentStageIndex);
            Assert.Equal(new[] { "first", "second" }, stages.Stages.Select(s => s.StageInstructions).ToArray());
        }
    }
}
