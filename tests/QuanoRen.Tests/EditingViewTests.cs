using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuanoRen.Tests
{
    // Editing elements in the 3D view, reached from sign-in through the workspace.
    public class EditingViewTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";

        // A unit cube .glb (a node per x, each moved x along x, all the one twelve-triangle mesh; one node at 0 when none
        // is given) built by hand: JSON chunk, then BIN chunk.
        internal static byte[] CubeGlb(params float[] xs)
        {
            if (xs.Length == 0) xs = new[] { 0f };
            float[] v = { -0.5f, -0.5f, -0.5f, 0.5f, -0.5f, -0.5f, 0.5f, 0.5f, -0.5f, -0.5f, 0.5f, -0.5f, -0.5f, -0.5f, 0.5f, 0.5f, -0.5f, 0.5f, 0.5f, 0.5f, 0.5f, -0.5f, 0.5f, 0.5f };
            ushort[] t = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            int ib = t.Length * 2, vb = v.Length * 4;
            string nodes = string.Join(",", xs.Select((x, i) => $"{{\"name\":\"Cube{(i == 0 ? "" : i.ToString())}\",\"mesh\":0,\"translation\":[{x.ToString(System.Globalization.CultureInfo.InvariantCulture)},0,0]}}"));
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[" + string.Join(",", xs.Select((_, i) => i)) + "]}]," +
                $"\"nodes\":[{nodes}]," +
                "\"meshes\":[{\"name\":\"CubeMesh\",\"primitives\":[{\"attributes\":{\"POSITION\":1},\"indices\":0,\"material\":0}]}]," +
                "\"materials\":[{\"name\":\"Grey\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.5,0.5,0.5,1]}}]," +
                $"\"buffers\":[{{\"byteLength\":{ib + vb}}}]," +
                $"\"bufferViews\":[{{\"buffer\":0,\"byteOffset\":0,\"byteLength\":{ib},\"target\":34963}},{{\"buffer\":0,\"byteOffset\":{ib},\"byteLength\":{vb},\"target\":34962}}]," +
                $"\"accessors\":[{{\"bufferView\":0,\"componentType\":5123,\"count\":{t.Length},\"type\":\"SCALAR\",\"max\":[7],\"min\":[0]}}," +
                "{\"bufferView\":1,\"componentType\":5126,\"count\":8,\"type\":\"VEC3\",\"max\":[0.5,0.5,0.5],\"min\":[-0.5,-0.5,-0.5]}]}";
            return UITestKit.Glb(json, t, v);
        }

        // Signs in, creates a jig from home and imports a cube (or a model of a cube per x) through the add menu, as a user would.
        static string OpenJigWithCube(string user, params float[] xs)
        {
            TestPlayer.Start();
            string path = Path.Combine(Path.GetTempPath(), $"{user}-cube.glb");
            File.WriteAllBytes(path, CubeGlb(xs));
            return TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120");
        }

        // A click in the 3D view: press at the screen point, a frame, release, then half a second (no double click).
        static string ClickAt(Vector3 screenPoint) =>
            TestPlayer.Run($"press {screenPoint.x} {screenPoint.y}", "frames 1", "release", "frames 30");

        [Fact]
        public void ClickingTheModelSelectsItWholeAndEmptySpaceClears()
        {
            OpenJigWithCube("h13select");
            SelectionManager selection = SelectionManager.Instance;
            JigElement part = ElementManager.Instance.JigElements.Single(e => e.CompareTag("element"));
            GameObject model = part.InnerParent;
            Assert.Same(model, selection.SelectedElement); // the import selects what it brought in

            var heard = new System.Collections.Generic.List<string>();
            Action<object, object> selected = (e, _) => heard.Add("selected " + ((UnityEngine.Object)e).name), unselected = (e, _) => heard.Add("unselected " + ((UnityEngine.Object)e).name);
            EventManager.StartListening(Events.ElementSelected, selected);
            EventManager.StartListening(Events.ElementUnSelected, unselected);
            try
            {
                ClickAt(new Vector3(20, 20));
                Assert.False(selection.IsSomethingSelected);
                Assert.False(model.JigElement().IsSelected);

                ClickAt(Camera.main.WorldToScreenPoint(part.transform.position));
                Assert.Equal(new[] { model }, selection.SelectedElements);
                Assert.True(model.JigElement().IsSelected);
                Assert.Equal(new[] { "unselected " + model.name, "selected " + model.name }, heard);
            }
            finally
            {
                EventManager.StopListening(Events.ElementSelected, selected);
                EventManager.StopListening(Events.ElementUnSelected, unselected);
            }
        }

        // The toolbar shown for the imported model keeps its colour picker and text box panel hidden (the toolbar shows them
        // when asked): neither prints, and clearing the selection logs no text box change.
        [Fact]
        public void TheModelsToolbarShowsNeitherItsColourPickerNorItsTextPanelAndClearingLogsNoTextChange()
        {
            string shown = OpenJigWithCube("scene2toolbar") + TestPlayer.Run("screen");
            Assert.True(QuanoRen.UI.UIController.Instance.MainCanvasController.ToolBarController.gameObject.activeSelf);
            Assert.DoesNotContain("ToolBarController/ColorPickerController", shown);
            Assert.DoesNotContain("Analytics: TextBoxFont", ClickAt(new Vector3(20, 20)));
        }

        [Fact]
        public void CtrlClicksAddAndRemoveModelsAroundOnePivot()
        {
            OpenJigWithCube("h13multi");
            string second = Path.Combine(Path.GetTempPath(), "h13multi-cube2.glb");
            File.WriteAllBytes(second, CubeGlb(1.2f));
            TestPlayer.Run("click AddToggle", "frames 5", $"pick {second}", "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120");
            SelectionManager selection = SelectionManager.Instance;
            var parts = ElementManager.Instance.JigElements.Where(e => e.CompareTag("element")).ToArray();
            GameObject first = parts[0].InnerParent, other = parts[1].InnerParent;
            Assert.Equal(new[] { other }, selection.SelectedElements);

            TestPlayer.Run("keydown LeftControl");
            ClickAt(Camera.main.WorldToScreenPoint(parts[0].GetComponent<Collider>().bounds.center));
            Assert.Equal(new[] { other, first }, selection.SelectedElements);
            Vector3 middle = (parts[0].GetComponent<Collider>().bounds.center + parts[1].GetComponent<Collider>().bounds.center) / 2f;
            Assert.True(Vector3.Distance(middle, selection.MultiSelectPivot.transform.position) < 0.01f, selection.MultiSelectPivot.transform.position.ToString());

            ClickAt(Camera.main.WorldToScreenPoint(parts[1].GetComponent<Collider>().bounds.center));
            TestPlayer.Run("keyup LeftControl", "frames 1");
            Assert.Equal(new[] { first }, selection.SelectedElements);
        }

        [Fact]
        public void OnTheFreePlanSnappingAndPivotEditingStayBehindThePanelsTransformGate()
        {
            string opened = OpenJigWithCube("h13bsnap");
            Assert.DoesNotContain("VisualMarker", opened); // the selection's listeners reset the snap markers
            Assert.Contains("TransformSection/ChangePivotButton/Label: Change pivot", TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "screen"));
            var panel = QuanoRen.UIToolkit.UIManager.Instance.AdvancedTools;
            Assert.True(SelectionManager.Instance.SelectionSupportsSnapping && SelectionManager.Instance.SelectionSupportsPivotEditing);
            Assert.False(panel.Q("TransformSection").enabledInHierarchy);

            // Snapping and the pivot panel are reached only from the transform section, which the free plan disables.
            Assert.DoesNotContain("Nothing to click", TestPlayer.Run("click SnapToFaceToggle", "click SnapToVertexToggle",
                "click SnapToFloorButton", "click ChangePivotButton", "frames 10"));
            Assert.False(GameManager.Instance.IsSnapping);
            Assert.Equal(QuanoRen.UI.AdvancedToolsMode.Object, panel.CurrentMode);
            Assert.False(ElementManager.Instance.TryGetPivotModifier(out _));
        }

        [Fact]
        public void AutoplayFromTheJigSettingsPlaysEveryTransitionOnAfterOneDelay()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h13bauto@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            TestPlayer.Run("click StageRibbonPanelController/AddStepButton", "frames 60", "click StageRibbonPanelController/AddStepButton", "frames 60");
            Assert.Equal(3, StageManager.Instance.StageCount);

            string set = TestPlayer.Run("click NavigationBar UI Toolkit/SettingsToggle", "frames 30", "click AutoplayButton", "frames 30",
                "type DelayInputField 2.5", "click EnableAutoPlayButton", "frames 30");
            Assert.Contains("Analytics: AutoplayDurationSet", set);
            var overrides = DataManager.Instance.JigData.JigStageData.TransitionOverrides;
            Assert.Equal(new[] { "0", "1", "wrap" }, overrides.Keys.OrderBy(k => k).ToArray());
            Assert.All(overrides.Values, t => Assert.Equal(("autoplay", 2.5f), (t.Trigger, t.DelayBeforeNext)));
        }
        // The screen point in the middle of the translate gizmo's X arrow.
        static Vector3 XArrow() => Camera.main.WorldToScreenPoint(UnityEngine.Object.FindObjectOfType<TranslateGizmoController>(true).XArrow.GetComponent<Collider>().bounds.center);

        // In pivot editing (a paid team's properties panel) the translate gizmo shows on the pivot: its X arrow (the scene's
        // bar with its collider and arrow controller) dragged across the view moves the pivot along x only; with Shift held
        // the move is in steps of the increment (0.1).
        [Fact]
        public void DraggingTheTranslateArrowMovesThePivotAndShiftSnapsToTheIncrement()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamPaid("edit3gizmo@x.com");
            OpenJigWithCube("edit3gizmo");
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click ChangePivotButton", "frames 10");
            Assert.True(ElementManager.Instance.TryGetPivotModifier(out PivotModifier pivot));
            Vector3 start = pivot.transform.position, at = XArrow();
            TestPlayer.Run($"press {at.x} {at.y}", "frames 1", $"move {at.x + 40} {at.y}", "frames 1", "release", "frames 5");
            Vector3 moved = pivot.transform.position;
            Assert.True(moved.x - start.x > 0.05f && moved.y == start.y && moved.z == start.z, moved.ToString());

            TestPlayer.Run("keydown LeftShift", $"press {at.x} {at.y}", "frames 1", $"move {at.x + 40} {at.y}", "frames 1");
            Assert.Equal(moved, pivot.transform.position); // under the increment: no move yet
            TestPlayer.Run($"move {at.x + 80} {at.y}", "frames 1", "release", "keyup LeftShift", "frames 5");
            Assert.True(Vector3.Distance(moved + Vector3.right * 0.1f, pivot.transform.position) < 1e-4f, pivot.transform.position.ToString());
        }
        // Replicate: a long press on the model (held longer than the long-press time) selects it and opens the replicate
        // flower, and its release selects nothing more; with the position tool chosen, the flower's "all steps" button
        // copies the model's position in this step to the other.
        [Fact]
        public void ALongPressOpensTheReplicateFlowerWhoseAllButtonCopiesThePositionToTheOtherStep()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamPaid("flower13_all@x.com");
            OpenJigWithCube("flower13_all");
            var flower = QuanoRen.UI.UIController.Instance.MainCanvasController.ToolBarController.ReplicatePanelController;
            // The model moved in the second step, typed in the properties panel.
            TestPlayer.Run("click StageRibbonPanelController/AddStepButton", "frames 60", "click DisplayAdvancedToolsPanelButton", "frames 30",
                "type PositionField 0.5", "frames 5", "click Panel/CloseButton", "frames 30");

            JigElement part = ElementManager.Instance.JigElements.Single(e => e.CompareTag("element"));
            GameObject model = part.InnerParent;
            ClickAt(new Vector3(20, 20));
            Vector3 at = Camera.main.WorldToScreenPoint(part.GetComponent<Collider>().bounds.center);
            int selected = 0;
            Action<object, object> count = (_, _) => selected++;
            EventManager.StartListening(Events.ElementSelected, count);
            TestPlayer.Run($"press {at.x} {at.y}", "frames 40", "release", "frames 30");
            EventManager.StopListening(Events.ElementSelected, count);
            Assert.Equal(1, selected);
            Assert.Equal(new[] { model }, SelectionManager.Instance.SelectedElements);
            Assert.True(flower.IsOn);

            Assert.NotEqual(model.transform.localPosition, StageManager.Instance.Stages[0].Elements[model].Position);
            TestPlayer.Run("click ReplicableTool0", "click ReplicateButton2", "frames 30");
            Assert.Equal(model.transform.localPosition, StageManager.Instance.Stages[0].Elements[model].Position);
            Assert.False(flower.IsOn);
        }
        // Duplicate: with the model selected, the replicate flower's duplicate button asks for a tap, and the tap places a
        // copy of the model as a model of its own, selected, which the jig saves.
        [Fact]
        public void TheDuplicateButtonAsksForATapThatPlacesACopyOfTheModelSavedWithTheJig()
        {
            OpenJigWithCube("dup13_tap");
            GameObject model = SelectionManager.Instance.SelectedElement;
            Assert.Contains("AdvicePanelController/Text: Tap anywhere to place your object", TestPlayer.Run("click ReplicatePanelController/DuplicateButton", "frames 10", "screen"));
            TestPlayer.Run("press DuplicatePanelController", "frames 1", "release", "frames 30");
            GameObject copy = SelectionManager.Instance.SelectedElement;
            Assert.NotSame(model, copy);
            Assert.Equal(2, DataManager.JigModelData.Models.Count);
            Assert.Contains("Jig saved successfully", TestPlayer.Run("click NavigationBar UI Toolkit/SaveButton", "frames 120"));
            string saved = File.ReadAllText(FileIOCore.MakeLocalJigFilePath(DataManager.JigMetaData.Id, FileIOCore.JigFileType.Backup));
            Assert.Contains(copy.JigElement().ModelUID, saved);
        }
        // Explode is a staff tool (the navigation bar's staff menu, shown only to the QuanoRenStaff team): for another
        // team's users the menu and its explode card stay out of reach.
        [Fact]
        public void ExplodeStaysInTheStaffMenuThatAnOrdinaryTeamDoesNotSee()
        {
            TestPlayer.Start();
            string run = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField edit3explode@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click StaffToggle", "click ExplodeItem", "click ExplodeCentreSwitch", "frames 5");
            Assert.False(AccountManager.Instance.IsQuanoRenStaff);
            Assert.Contains("Nothing to click named StaffToggle", run);
            Assert.Contains("Nothing to click named ExplodeItem", run);
            Assert.Contains("Nothing to click named ExplodeCentreSwitch", run);
        }
        // Signs in to a team the server names QuanoRenStaff (the staff team) and opens a jig with a model of two cubes;
        // the staff menu's explode card opens on it. Answers the model's two parts.
        static Transform[] StaffJigWithTwoCubes(string user)
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamName(user + "@x.com", "QuanoRenStaff");
            OpenJigWithCube(user, 0f, 1.5f);
            Assert.True(AccountManager.Instance.IsQuanoRenStaff);
            return SelectionManager.Instance.SelectedElement.transform.Cast<Transform>().ToArray();
        }

        static Vector3[] At(Transform[] parts) => parts.Select(p => p.localPosition).ToArray();

        // The card's slider takes no pointer (JigSlider holds no drag), so the test sets its value as a drag would.
        [Fact]
        public void StaffExplodeFromTheCentreSpreadsThePartsByTheSliderAndSwitchingItOffPutsThemBack()
        {
            Transform[] parts = StaffJigWithTwoCubes("edit13_explode");
            Vector3[] rest = At(parts);
            TestPlayer.Run("click StaffToggle", "frames 10", "click ExplodeItem", "frames 10", "click ExplodeCentreSwitch", "frames 60");
            Vector3 away = (rest[0] - rest[1]).normalized;
            Assert.Equal(new[] { rest[0] + away * 0.5f, rest[1] - away * 0.5f }, At(parts)); // the slider starts half way

            TestPlayer.Run("press ExplodeSlider", "move 50 0", "release", "frames 1");
            Assert.Equal(new[] { rest[0] + away, rest[1] - away }, At(parts));
            TestPlayer.Run("click ExplodeCentreSwitch", "frames 60");
            Assert.Equal(rest, At(parts));
        }

        // Another mode started while one is on puts the parts back as it starts; the new one spreads them from their rest,
        // not from where the first had moved them, and switching it off brings them home.
        [Fact]
        public void StaffExplodeSwitchedFromCentreToGridTakesThePartsFromTheirRest()
        {
            Transform[] parts = StaffJigWithTwoCubes("edit13_grid");
            Vector3[] rest = At(parts);
            TestPlayer.Run("click StaffToggle", "frames 10", "click ExplodeItem", "frames 10", "click ExplodeCentreSwitch", "frames 60",
                "click ExplodeGridSwitch", "frames 60");
            Vector3 centre = (rest[0] + rest[1]) / 2f;
            // Two parts make a grid of two columns: half the value from the centre to each side, and half a row forward.
            Assert.Equal(new[] { centre + Vector3.Lerp(rest[0] - centre, new Vector3(-0.5f, 0f, 0.5f), 0.5f), centre + Vector3.Lerp(rest[1] - centre, new Vector3(0.5f, 0f, 0.5f), 0.5f) }, At(parts));
            TestPlayer.Run("click ExplodeGridSwitch", "frames 60");
            Assert.Equal(rest, At(parts));
        }
        // Along an axis: the three axis switches are exclusive; picking Y after X turns X off and spreads the parts along Y
        // only (parts level on it step apart by their order), from their rest.
        [Fact]
        public void StaffExplodeAlongAnAxisKeepsOneAxisOnAndSpreadsAlongIt()
        {
            Transform[] parts = StaffJigWithTwoCubes("edit13_axis");
            Vector3[] rest = At(parts);
            TestPlayer.Run("click StaffToggle", "frames 10", "click ExplodeItem", "frames 10", "click ExplodeAxisSwitch", "frames 5",
                "click ExplodeAxisXSwitch", "frames 60", "click ExplodeAxisYSwitch", "frames 60");
            var bar = QuanoRen.UIToolkit.UIManager.Instance.NavigationBar;
            Assert.False(bar.Q<QuanoRen.UIToolkit.JigSwitch>("ExplodeAxisXSwitch").value);
            Assert.True(bar.Q<QuanoRen.UIToolkit.JigSwitch>("ExplodeAxisYSwitch").value);
            Assert.Equal(new[] { rest[0] + Vector3.down * 0.25f, rest[1] + Vector3.up * 0.25f }, At(parts));
        }

        // On a paid team, a jig with a cube at the origin and a second cube (imported last, so selected) beside it, the
        // properties panel open. Answers the first cube's and the second's colliders.
        static (Collider still, Collider moved) PaidJigWithTwoCubes(string user)
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamPaid(user + "@x.com");
            OpenJigWithCube(user);
            string second = Path.Combine(Path.GetTempPath(), $"{user}-cube2.glb");
            File.WriteAllBytes(second, CubeGlb(1.5f));
            TestPlayer.Run("click AddToggle", "frames 5", $"pick {second}", "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120");
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30");
            var parts = ElementManager.Instance.JigElements.Where(e => e.CompareTag("element")).Select(e => e.GetComponent<Collider>()).ToArray();
            return (parts[0], parts[1]);
        }

        // The pointer comes to rest on a world point, then clicks there.
        static string PointAndClick(Vector3 world)
        {
            Vector3 at = Camera.main.WorldToScreenPoint(world);
            return TestPlayer.Run($"move {at.x} {at.y}", "frames 3", $"press {at.x} {at.y}", "frames 1", "release", "frames 3", "screen");
        }

        // Face to face: the face picked on the selection (its cross marker shown there, the banner at step 2 of 2) is laid on
        // the face picked on the other cube, turned to face it; then snapping is over and a click selects again.
        [Fact]
        public void OnAPaidTeamSnappingFaceToFaceLaysTheSelectionOnTheOtherCubesFace()
        {
            var (still, moved) = PaidJigWithTwoCubes("edit13_face");
            Assert.Contains("SnapBannerText: Select face on selected object", TestPlayer.Run("click SnapToFaceToggle", "frames 5", "screen"));
            Vector3 face = moved.bounds.center - new Vector3(0f, 0f, 0.5f); // the front face, towards the camera
            Assert.Contains("SnapBannerSteps: 2/2", PointAndClick(face));
            Renderer cross = UnityEngine.Object.FindObjectsOfType<Renderer>().Single(r => r.name.StartsWith("SnapCrossPrefab") && r.enabled);
            Assert.Equal(face, cross.transform.position);

            PointAndClick(still.bounds.center - new Vector3(0f, 0f, 0.5f));
            Assert.True(QuanoRen.UIToolkit.UIManager.Instance.AdvancedTools.Q("SnapBanner").ClassListContains("jig-panel--hidden"));
            Assert.Equal(new Bounds(new Vector3(0f, 0f, -1f), Vector3.one), moved.bounds);
            Assert.Equal(180f, moved.transform.eulerAngles.y, 3);
            Assert.False(GameManager.Instance.IsSnapping);
            TestPlayer.Run("frames 30");
            ClickAt(new Vector3(20, 20));
            Assert.False(SelectionManager.Instance.IsSomethingSelected);
        }

        // Vertex to vertex brings the selection's picked corner onto the other cube's; drop to floor then sets it on the
        // jig's floor (the root's level).
        [Fact]
        public void OnAPaidTeamSnappingVertexToVertexMeetsTheCornersAndDropToFloorSetsItDown()
        {
            var (still, moved) = PaidJigWithTwoCubes("edit13_vertex");
            TestPlayer.Run("click SnapToVertexToggle", "frames 5");
            PointAndClick(moved.bounds.max - new Vector3(0.02f, 0.02f, 0f)); // near its top right front corner
            PointAndClick(still.bounds.max - new Vector3(0.02f, 0.02f, 0f));
            Assert.Equal(still.bounds, moved.bounds);

            TestPlayer.Run("click SnapToFloorButton", "frames 3");
            Assert.Equal(GameManager.Instance.RootParent.transform.position.y, moved.bounds.min.y);
            Assert.Equal(0f, still.bounds.min.y + 0.5f);
        }
        // The jig's thumbnail: the settings' replace button opens the thumbnail overlay on the thumbnail camera, with the AI
        // option on for a team that has not opted out and the scene's four preset backgrounds, one picked, and its shade
        // slider; taking it uploads the picture, which the jig's metadata then names.
        [Fact]
        public void TakingTheJigThumbnailFromTheSettingsOverlayUploadsItForTheJig()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField edit13_thumb@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            TestPlayer.Run("click NavigationBar UI Toolkit/SettingsToggle", "frames 30", "click ReplaceThumbnailButton", "frames 60");
            var overlay = QuanoRen.UI.UIController.Instance.MainCanvasController.ThumbnailOverlayController;
            Assert.True(overlay.gameObject.activeInHierarchy);
            Assert.True(GameManager.Instance.ThumbnailCamera.gameObject.activeSelf);
            Assert.True(UITestKit.Get<UnityEngine.UI.Button>(overlay, "_aiButton").interactable);
            var presets = overlay.GetComponentsInChildren<QuanoRen.UI.ColorPresetToggle>();
            Assert.Equal(4, presets.Length);
            Assert.Single(presets, preset => preset.isOn);
            // The shade slider, dragged to its end, changes the picked background.
            Color outer = GameManager.Instance.ThumbnailCamera.OuterColor;
            TestPlayer.Run("press ThumbnailOverlay_IPAD/SliderB", "move 50 0", "release", "frames 5");
            Assert.NotEqual(outer, GameManager.Instance.ThumbnailCamera.OuterColor);

            string taken = TestPlayer.Run("click TakeThumbnailButton", "frames 120");
            Assert.Contains("Analytics: ThumbnailSaved", taken);
            Assert.True(DataManager.JigMetaData.HasThumbnail);
            byte[] png = new System.Net.Http.HttpClient().GetByteArrayAsync(DataManager.JigMetaData.ThumbnailURL).GetAwaiter().GetResult();
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        }
        // Step thumbnails: adding a step captures the step being left, through the screenshot camera at the end of the
        // frame, onto its tile in the ribbon; the camera puts itself away.
        [Fact]
        public void AddingAStepCapturesTheStepLeftOntoItsTileThroughTheScreenshotCamera()
        {
            OpenJigWithCube("edit13_steptile");
            TestPlayer.Run("click StageRibbonPanelController/AddStepButton", "frames 60");
            var ribbon = QuanoRen.UI.UIController.Instance.MainCanvasController.StageRibbonPanelController;
            var first = ribbon.Buttons[0];
            Assert.NotNull(first.StepThumbnail.sprite);
            Assert.Equal((179, 155), (first.StepThumbnail.sprite.texture.width, first.StepThumbnail.sprite.texture.height));
            Assert.False(UnityEngine.Object.FindObjectOfType<ScreenshotCameraController>(true).gameObject.activeSelf);
        }
        // Blender to Jig, a staff tool: a JSON from Blender names the jig's model (a library model of two cubes, added from the
        // team's library) and each part's parent; the part named under another is
        // parented to it in the element tree and in the step's data.
        [Fact]
        public void StaffBlenderToJigParentsTheModelsPartsAsTheBlenderFileSays()
        {
            TestPlayer.Fresh();
            int team = QuanoRen.Server.Host.SetTeamPaid("edit13_blender@x.com");
            QuanoRen.Server.Host.SetTeamName("edit13_blender@x.com", "QuanoRenStaff");
            QuanoRen.Server.Host.AddLibraryModel(team, "Edit13 Pair", "tenant", "pair.glb", CubeGlb(0f, 1.5f), null);
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField edit13_blender@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            var hero = QuanoRen.UI.UIController.Instance.MainCanvasController.ModelHeroPanel;
            TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60",
                "click MainCanvasController/ModelStorePanelController/ScrollGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)", "frames 30", $"click {hero.name}/AddToJigButton", "frames 120");
            JigElement cube = ElementManager.Instance.JigElements.Single(e => e.SimpleName == "Cube"), cube1 = ElementManager.Instance.JigElements.Single(e => e.SimpleName == "Cube1");
            Assert.Same(cube.transform.parent, cube1.transform.parent);

            string json = Path.Combine(Path.GetTempPath(), "edit13_blender.json");
            File.WriteAllText(json, "{\"BlenderModels\":[{\"ModelName\":\"Edit13 Pair\",\"SubObjects\":[" +
                "{\"SubObjectName\":\"Cube1\",\"ParentName\":\"Cube\",\"UniqueParentName\":\"Cube\",\"MaterialID\":0,\"BlenderColor\":{\"r\":1,\"g\":0,\"b\":0,\"a\":1}}," +
                "{\"SubObjectName\":\"Cube\",\"ParentName\":\"InnerParent\",\"MaterialID\":0,\"BlenderColor\":{\"r\":0,\"g\":0,\"b\":1,\"a\":1}}]}]}");
            TestPlayer.Run($"pick {json}", "click StaffToggle", "frames 10", "click BlenderToJigItem", "frames 30");
            Assert.Same(cube.transform, cube1.transform.parent);
            Assert.Equal(cube.name, StageManager.Instance.CurrentStage.Elements[cube1.gameObject].ParentName);
        }

        // Pivot to face: in pivot editing, the pivot's snap to face puts the pivot on the face picked, turned to its normal.
        [Fact]
        public void OnAPaidTeamSnappingThePivotToAFacePutsItThereFacingOut()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamPaid("edit13_pivotface@x.com");
            OpenJigWithCube("edit13_pivotface");
            Collider cube = ElementManager.Instance.JigElements.Single(e => e.CompareTag("element")).GetComponent<Collider>();
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click ChangePivotButton", "frames 10", "click PivotSnapToFaceToggle", "frames 5");
            Assert.True(GameManager.Instance.IsSnapping);
            Vector3 face = cube.bounds.center - new Vector3(0f, 0f, 0.5f);
            PointAndClick(face);
            Assert.True(ElementManager.Instance.TryGetPivotModifier(out PivotModifier pivot));
            Assert.True(Vector3.Distance(face, pivot.transform.position) < 1e-4f, pivot.transform.position.ToString());
            Assert.True(Quaternion.LookRotation(Vector3.back, Vector3.up) == pivot.transform.rotation, pivot.transform.rotation.eulerAngles.ToString());
            Assert.False(GameManager.Instance.IsSnapping);
        }

        // An imported OBJ's quad is one face: the pivot snapped to it goes to its centre, not to the centre of the triangle clicked.
        [Fact]
        public void OnAPaidTeamSnappingThePivotToAnObjsQuadPutsItAtTheQuadsCentre()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamPaid("edit14_objface@x.com");
            TestPlayer.Start();
            string path = Path.Combine(Path.GetTempPath(), "edit14-quad.obj");
            File.WriteAllText(path, "v -0.5 -0.5 0\nv -0.5 0.5 0\nv 0.5 0.5 0\nv 0.5 -0.5 0\nvn 0 0 -1\ng Quad\nf 1//1 2//1 3//1 4//1\n");
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField edit14_objface@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120");
            Collider quad = ElementManager.Instance.JigElements.Single(e => e.CompareTag("element")).GetComponent<Collider>();
            TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "click ChangePivotButton", "frames 10", "click PivotSnapToFaceToggle", "frames 5");
            PointAndClick(quad.bounds.center + new Vector3(0.2f, 0.1f, 0f));
            Assert.True(ElementManager.Instance.TryGetPivotModifier(out PivotModifier pivot));
            Assert.True(Vector3.Distance(quad.bounds.center, pivot.transform.position) < 1e-4f, pivot.transform.position.ToString());
        }

        // An imported OBJ's groups all rest at the model's origin, drawn apart: the staff explode spreads them from where they are drawn.
        [Fact]
        public void StaffExplodeSpreadsAnObjsGroupsFromWhereTheyAreDrawn()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamName("h28obj@x.com", "QuanoRenStaff");
            TestPlayer.Start();
            string path = Path.Combine(Path.GetTempPath(), "h28-two-panels.obj");
            File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 3 0 0\nv 4 0 0\nv 4 1 0\ng Left\nf 1 2 3\ng Right\nf 4 5 6\n");
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h28obj@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300", "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120");
            Transform[] parts = SelectionManager.Instance.SelectedElement.transform.Cast<Transform>().ToArray();
            Assert.Equal(new[] { Vector3.zero, Vector3.zero }, At(parts));
            TestPlayer.Run("click StaffToggle", "frames 10", "click ExplodeItem", "frames 10", "click ExplodeCentreSwitch", "frames 60");
            // Half way along the line between the groups' drawn centres, each away from the other.
            Assert.Equal(0.5f, Mathf.Abs(parts[0].localPosition.x), 3);
            Assert.Equal(-parts[0].localPosition, parts[1].localPosition);
        }
    }
}
