using System.Linq;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuanoRen.Tests
{
    public class PropertiesPanelTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/", Panel = "AdvancedTools UI Toolkit/Panel/";

        // Signs in, creates a jig, adds a text box from the add menu (which selects it) and opens the properties panel
        // from its button in the workspace. A paid team is made so by the server's own test call before the sign-in.
        static string TextBoxWithPropertiesPanel(string email, bool paid = false)
        {
            TestPlayer.Start();
            if (paid) QuanoRen.Server.Host.SetTeamPaid(email);
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120",
                "click AddToggle", "frames 10", "click TextItem", "frames 60");
            return TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 60", "screen");
        }

        // Signs in, creates a jig, imports the triangle model and opens the tool bar's colour picker with its texture panel from
        // the properties panel's material library; answers the model.
        internal static QuanoRen.JigElements.RenderedElement TriangleWithTexturePanel(string email)
        {
            string glb = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "props14-tri.glb");
            System.IO.File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120",
                "click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120",
                "click DisplayAdvancedToolsPanelButton", "frames 30", "click MaterialLibraryButton", "frames 30");
            return Object.FindObjectsOfType<QuanoRen.JigElements.RenderedElement>().Single(e => e.name.EndsWith("_Tri"));
        }

        // Signs in (a paid team if asked), creates a jig, imports a cube through the add menu (which selects it) and opens
        // the properties panel as the workspace's button does.
        static Transform CubeWithPropertiesPanel(string email, bool paid = false)
        {
            TestPlayer.Start();
            if (paid) QuanoRen.Server.Host.SetTeamPaid(email);
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "props14-cube.glb");
            System.IO.File.WriteAllBytes(path, EditingViewTests.CubeGlb());
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120",
                "click DisplayAdvancedToolsPanelButton", "frames 30");
            return SelectionManager.Instance.SelectedElement.transform;
        }

        // The ribbon's add button: a step after the current one, which it goes to.
        static void AddStep() => TestPlayer.Run("click StageRibbonPanelController/AddStepButton", "frames 60");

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
            Assert.DoesNotContain(Panel + "Body/PivotSection/", screen);   // the other tabs' sections are hidden
            // The free team's plan does not hold the property panel: the Pro tag and the upgrade banner show and the
            // transform cannot be edited; the banner leads to the upgrade popup.
            Assert.False(AccountManager.Instance.IsPropertyPanelAllowed);
            Assert.False(panel.Q("ProTag").ClassListContains("jig-panel--hidden"));
            Assert.False(panel.Q("UpgradeBanner").ClassListContains("jig-panel--hidden"));
            Assert.False(panel.Q("TransformSection").enabledSelf);
            TestPlayer.Run("type PositionField 2", "frames 5");
            Assert.Equal(0f, SelectionManager.Instance.SelectedElement.transform.localPosition.x);
            TestPlayer.Run("click UpgradeBanner", "frames 60");
            Assert.True(UIController.Instance.MainCanvasController.GenericUpgradeDriverPopupController.gameObject.activeInHierarchy);

            Assert.Contains("Analytics: PropertyPanelHidden", TestPlayer.Run("click Panel/CloseButton", "frames 60"));
            Assert.False(panel.IsOn);
            Assert.False(UIController.Instance.MainCanvasController.WorkspaceController.AdvancedToolsEnabled);
        }
    
        [Fact]
        public void OnAPaidTeamTypingPositionRotationAndScaleMovesTheSelectedTextBox()
        {
            string screen = TextBoxWithPropertiesPanel("prop3transform@x.com", paid: true);
            Assert.True(AccountManager.Instance.IsPropertyPanelAllowed);
            Assert.True(UIManager.Instance.AdvancedTools.Q("UpgradeBanner").ClassListContains("jig-panel--hidden"));
            Transform box = SelectionManager.Instance.SelectedElement.transform;
            string typed = TestPlayer.Run("type PositionField 2", "type RotationField 45°", "type ScaleField 50%", "frames 5", "screen");
            Assert.Equal(new Vector3(2f, 0.276f, 0f), box.localPosition);
            Assert.True(Quaternion.Euler(45f, 0f, 0f) == box.localRotation);
            Assert.Equal(new Vector3(0.5f, 1f, 1f), box.localScale);
            Assert.Contains("Analytics: ElementPropertyModified", typed);
            Assert.Contains(Panel + "Body/TransformSection/RotationField/TextField: 45°", typed);
        }

        [Fact]
        public void OnAPaidTeamThePivotPanelMovesTheTextBoxsPivotAndSavingKeepsItWhereItWas()
        {
            TextBoxWithPropertiesPanel("prop3pivot@x.com", paid: true);
            Transform box = SelectionManager.Instance.SelectedElement.transform;
            Vector3 shown = box.GetChild(0).position;
            string pivot = TestPlayer.Run("click ChangePivotButton", "frames 10", "type PivotPositionField 0.5", "frames 5", "screen");
            Assert.Equal(AdvancedToolsMode.Pivot, UIManager.Instance.AdvancedTools.CurrentMode);
            Assert.Contains(Panel + "Body/PivotSection/PivotPositionField/TextField: 0.5", pivot);

            Assert.Contains("Analytics: CustomPivotSaved", TestPlayer.Run("click PivotSaveButton", "frames 10"));
            // The element's origin moves to the new pivot, its content stays in place, and the pivot's editor goes away
            // (PivotModifier.Destroy called itself where it meant Object.Destroy) with the element selected again.
            Assert.Equal(new Vector3(0.5f, 0.276f, 0f), box.localPosition);
            Assert.Equal(shown, box.GetChild(0).position);
            Assert.False(ElementManager.Instance.TryGetPivotModifier(out _));
            Assert.Equal(box.gameObject, SelectionManager.Instance.SelectedElement);
            Assert.Equal(AdvancedToolsMode.Object, UIManager.Instance.AdvancedTools.CurrentMode);
        }

        [Fact]
        public void TheTextBoxToolsPanelEditsTheNewTextBoxsTextCornerRadiusPaddingAndColour()
        {
            TextBoxWithPropertiesPanel("prop3text@x.com");
            // Adding a text box selects the toolbar's text box tool, which shows its edit panel with the box's values.
            var panel = Object.FindObjectOfType<TextEditPanelController>();
            Assert.True(panel.gameObject.activeInHierarchy);
            Assert.Equal("Text", UITestKit.Get<TMPro.TMP_InputField>(panel, "_textInputField").text);
            Assert.Equal("36", UITestKit.Get<TMPro.TMP_InputField>(panel, "_textSizeInputField").text);
            var text = SelectionManager.Instance.SelectedElement.GetComponentInChildren<QuanoRen.JigElements.TextElement>();

            string typed = TestPlayer.Run("type TextInputField Pump housing", "type CornerRadiusInputField 40", "type PaddingInputField 500", "frames 5", "screen");
            Assert.Contains("TextBoxCanvas(Clone)/InputField/Text Area/Text: Pump housing", typed);
            TextBoxData data = text.GetSavedDataForCurrentStage();
            Assert.Equal("Pump housing", data.Text);
            Assert.Equal(0.4f, data.CornerRadius);
            Assert.Equal(300f, data.Padding);
            Assert.Equal("300", UITestKit.Get<TMPro.TMP_InputField>(panel, "_paddingInputField").text);
            // The size slider's range bounds a typed size.
            TestPlayer.Run("type TextSizeInputField 200", "frames 5");
            Assert.Equal(100, text.GetSavedDataForCurrentStage().FontSize);

            // The panel's colour button opens the colour picker, whose hex code recolours the text.
            TestPlayer.Run("click TextColorButton", "frames 10", "type HexInputField #ff0000", "frames 10");
            Assert.Equal(Color.red, text.GetSavedDataForCurrentStage().FontColor);
            Assert.Equal(Color.red, UITestKit.Get<UnityEngine.UI.Graphic>(panel, "_textColorFeedbackGraphic").color);
        }

        [Fact]
        public void TheTexturePanelPutsAPickedNormalMapAndDiffuseImageThenADropboxVideoOnTheImportedModel()
        {
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prop3-bricks.png");
            System.IO.File.WriteAllBytes(png, new Texture2D(4, 2).EncodeToPNG());
            var tri = TriangleWithTexturePanel("prop3texture@x.com");
            const string Labels = "ToolBarController/ColorPickerController/TexturePanelController/";

            TestPlayer.Run("pick " + png, "click ImportNormalButton", "frames 5");
            Assert.Equal("prop3-bricks.png", tri.GetNormalTexture().FileName);
            Assert.Equal(4, tri.Renderer.material.GetTexture("_BumpMap").width);

            // The diffuse opens the upload popup: an image file from it (its bytes read from the file: the popup hands
            // only the path) becomes the diffuse texture.
            string image = TestPlayer.Run("click ImportDiffuseButton", "frames 30", "pick " + png, "click UploadPopupPrefab(Clone)/UploadFileButton", "frames 30", "screen");
            Assert.Equal("prop3-bricks.png", tri.GetDiffuseTexture().FileName);
            Assert.Contains(Labels + "DiffuseNameLabel: <color=#3b3b3b>prop3-bricks.png", image);

            // A Dropbox video link is rewritten to its direct download, checked by the video player and set on the model.
            string video = TestPlayer.Run("click ImportDiffuseButton", "frames 30", "type LinkInputField https://www.dropbox.com/s/abc123/pump.mp4?dl=0",
                "click UploadPopupPrefab(Clone)/OkButton", "frames 10", "screen");
            Assert.True(tri.HasVideo);
            Assert.Equal("https://dl.dropbox.com/s/abc123/pump.mp4", tri.Video.GetUrl());
            Assert.Contains(Labels + "DiffuseNameLabel: <color=#3b3b3b>https://dl.dropbox.com/s/abc123/pump.mp4", video);
            Assert.Contains("Description: Your video has been added.", video);
        }

        [Fact]
        public void TheActionTabChecksTheAddressAndTheJigLinkThenAddsAndDeletesTheTextBoxsGoToUrlAction()
        {
            TextBoxWithPropertiesPanel("h14action@x.com");
            const string Url = Panel + "Body/ActionSection/ActionForm/ActionUrlTarget/ActionUrlField/";
            string jig = TestPlayer.Run("click ActionCreateButton", "click ActionTypeDropdown/Field", "click ActionTypeDropdown/Menu/Option2",
                "type ActionUrlField https://example.com/pump", "click ActionAddButton", "frames 10", "screen");
            Assert.Contains(Url + "Label: Invalid Jig link. Must start with https://link.sharedscenes.example", jig);

            string wrong = TestPlayer.Run("click ActionTypeDropdown/Field", "click ActionTypeDropdown/Menu/Option1",
                "type ActionUrlField not a url", "click ActionAddButton", "frames 10", "screen");
            Assert.Contains(Url + "Label: Invalid URL. Must start with https://", wrong);
            // The action goes on the text box's model (its inner parent), which the selection is.
            var model = SelectionManager.Instance.SelectedElement.GetComponent<JigElement>();
            Assert.Empty(model.GetActionsForCurrentStage(false).actions ?? new System.Collections.Generic.List<QuanoRen.Actions.JigActionBase>());

            // A link typed without its scheme is taken as https.
            string added = TestPlayer.Run("type ActionUrlField example.com/page", "click ActionAddButton", "frames 30", "screen");
            Assert.Contains("Analytics: ActionAddedSuccessful", added);
            Assert.Contains(Panel + "Body/ActionSection/ActionExisting/ActionExistingName: Go to URL", added);
            Assert.Contains(Panel + "Body/ActionSection/ActionExisting/ActionExistingValue: https://example.com/page", added);
            var action = Assert.IsType<QuanoRen.Actions.GoToUrlAction>(Assert.Single(model.GetActionsForCurrentStage(false).actions));
            Assert.Equal("https://example.com/page", action.Value);

            TestPlayer.Run("click ActionDeleteButton", "frames 10");
            Assert.Empty(model.GetActionsForCurrentStage(false).actions ?? new System.Collections.Generic.List<QuanoRen.Actions.JigActionBase>());
        }
    
        [Fact]
        public void TheMaterialColourRowRecoloursTheSelectedTextBoxAndAWrongHexCodeKeepsTheColour()
        {
            string screen = TextBoxWithPropertiesPanel("h14material@x.com");
            Assert.Contains(Panel + "Body/MaterialSection/MaterialRows/Row/Label: Color", screen);
            Assert.Contains(Panel + "Body/MaterialSection/MaterialRows/Row/Hex/TextField: FFFFFF", screen);
            var text = SelectionManager.Instance.SelectedElement.GetComponentInChildren<QuanoRen.JigElements.TextElement>();

            Assert.Contains("Row/Hex/TextField: FFFFFF", TestPlayer.Run("type Hex nothex", "frames 5", "screen"));
            Assert.Equal(Color.white, text.Renderer.material.color);
            Assert.Contains("Row/Hex/TextField: FF0000", TestPlayer.Run("type Hex #ff0000", "frames 5", "screen"));
            Assert.Equal(Color.red, text.Renderer.material.color);
        }
    
        [Fact]
        public void WithNothingSelectedThePanelShowsTheStepTabWhereTheStepsViewpointIsSavedAndDeleted()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h14viewpoint@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120");
            string screen = TestPlayer.Run("click DisplayAdvancedToolsPanelButton", "frames 30", "screen");
            Assert.Equal(AdvancedToolsMode.Steps, UIManager.Instance.AdvancedTools.CurrentMode);
            Assert.Contains(Panel + "Title: Step properties", screen);
            Assert.Contains(Panel + "SubtitleRow/Subtitle: Step 1", screen);
            Assert.False(StageManager.Instance.CurrentStage.IsViewpointActive());

            TestPlayer.Run("click ViewpointCreateButton", "frames 30");
            Assert.True(StageManager.Instance.CurrentStage.IsViewpointActive());
            TestPlayer.Run("click ViewpointDeleteButton", "frames 30");
            Assert.False(StageManager.Instance.CurrentStage.IsViewpointActive());
        }

        [Fact]
        public void TheColourPickerFromTheJigSettingsSwatchReportsItsHexColourToTheBackground()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h13bpicker@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120");
            TestPlayer.Run("click NavigationBar UI Toolkit/SettingsToggle", "frames 30", "click BackgroundColourSwatch", "frames 30");
            var picker = UIController.Instance.MainCanvasController.GenericColorPicker;
            Assert.True(picker.gameObject.activeInHierarchy);
            Assert.Equal(Color.white, picker.Color);

            string screen = TestPlayer.Run("type HexInputField #ff8000", "frames 10", "screen");
            Color orange = new Color(1f, 128f / 255f, 0f);
            Assert.Equal(orange, picker.Color);
            Assert.Equal(orange, DataManager.Instance.JigData.JigSceneData.BackgroundColor);
            Assert.Contains("BackgroundColourHex/TextField: #FF8000", screen);
            // An edit that ends on no colour shows the colour's own code again.
            TestPlayer.Run("type HexInputField nothex", "frames 5");
            Assert.Equal("#FF8000", UITestKit.Get<TMPro.TMP_InputField>(picker, "_hexInputField").text);
        }

        // The workspace's performance indicator opens the performance panel.
        [Fact]
        public void TheWorkspacesPerformanceIndicatorOpensThePerformancePanel()
        {
            TextBoxWithPropertiesPanel("props14_performance@x.com");
            Assert.Contains("PerformancePanelController/TitleLabel: Jig performance indicator",
                TestPlayer.Run("click PerformanceIndicatorBtn", "frames 30", "screen"));
        }

        // The material section names the imported model's built-in material, as the scene's material list names it.
        [Fact]
        public void TheMaterialSectionNamesTheImportedModelsBuiltInMaterial()
        {
            CubeWithPropertiesPanel("props14_material_name@x.com");
            Assert.Contains(Panel + "Body/MaterialSection/MaterialName: Default", TestPlayer.Run("screen"));
        }

        // A normal map picked in the texture panel shows in the material section's Normal Map row.
        [Fact]
        public void ANormalMapPickedInTheTexturePanelShowsInTheMaterialSectionsNormalMapRow()
        {
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "props14-normal.png");
            System.IO.File.WriteAllBytes(png, new Texture2D(4, 2).EncodeToPNG());
            CubeWithPropertiesPanel("props14_normal_row@x.com");
            const string Rows = Panel + "Body/MaterialSection/MaterialRows/Row/";
            Assert.Contains($"{Rows}Label: Normal Map\n{Rows}TextureName: props14-normal.png",
                TestPlayer.Run("click MaterialLibraryButton", "frames 30", "pick " + png, "click ImportNormalButton", "frames 5", "screen").Replace("\r", ""));
        }
    

        [Fact]
        public void AnImportedModelGetsThePipelinesMetadataOfItsMeshesAndMaterialsAppliedWithoutErrors()
        {
            TestPlayer.Start();
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prop4meta-cube.glb");
            System.IO.File.WriteAllBytes(path, EditingViewTests.CubeGlb());
            string import = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField prop4meta@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120");
            Assert.DoesNotContain("Cannot read MemeMetaFile", import);
            Assert.DoesNotContain("[MemeMeta] Mesh transform not found", import);
            Assert.Contains("[MemeMeta] No texture references", import);   // the cube's material reached, it has no texture
            var meta = DataManager.JigModelData.Models.Single().MemeMetaToApplyOnImport;
            var cube = meta.GetMeshData("Cube");
            Assert.Equal("Grey", meta.CreateMeshToMaterialDataMap()[cube].MaterialName);
        }

        [Fact]
        public void OnAPaidTeamTheTransformsCopyAndPasteButtonsPutTheCopiedRotationBack()
        {
            TextBoxWithPropertiesPanel("props14_copy@x.com", paid: true);
            Transform box = SelectionManager.Instance.SelectedElement.transform;
            Assert.Contains("Analytics: CopyButtonClicked", TestPlayer.Run("type RotationField 30°", "click RotationCopyButton", "frames 5"));
            TestPlayer.Run("type RotationField 75°", "frames 5");
            Assert.True(Quaternion.Euler(75f, 0f, 0f) == box.localRotation);

            string pasted = TestPlayer.Run("click RotationPasteButton", "frames 5", "screen");
            Assert.True(Quaternion.Euler(30f, 0f, 0f) == box.localRotation);
            Assert.Contains("NotificationPanelController/Text: Rotation pasted!", pasted);
            Assert.Contains(Panel + "Body/TransformSection/RotationField/TextField: 30°", pasted);
        }

        [Fact]
        public void OnAPaidTeamThePivotPanelCentresResetsAndPastesThePivotAndCancelLeavesTheModelAsItWas()
        {
            Transform model = CubeWithPropertiesPanel("props14_pivot@x.com", paid: true);
            Vector3 at = model.localPosition;
            TestPlayer.Run("click ChangePivotButton", "frames 10", "type PivotPositionField 0.5", "type PivotRotationField 90°", "frames 5");
            Assert.True(ElementManager.Instance.TryGetPivotModifier(out var pivot));
            Assert.Equal(new Vector3(0.5f, 0f, 0f), pivot.GetLocalPosition());

            // Centre puts the pivot at the middle of the model's mesh (the cube's, the model's origin) and keeps its
            // rotation; reset takes both back; the copied position pastes back.
            TestPlayer.Run("click PivotPositionCopyButton", "click PivotCentreButton", "frames 5");
            Assert.Equal(Vector3.zero, pivot.GetLocalPosition());
            Assert.Equal(90f, pivot.GetLocalEulerAngle().x, 3);
            Assert.Contains("Analytics: CustomPivotReset", TestPlayer.Run("click PivotResetButton", "frames 5"));
            Assert.Equal((Vector3.zero, Vector3.zero), (pivot.GetLocalPosition(), pivot.GetLocalEulerAngle()));
            TestPlayer.Run("click PivotPositionPasteButton", "frames 5");
            Assert.Equal(new Vector3(0.5f, 0f, 0f), pivot.GetLocalPosition());

            Assert.Contains("Analytics: CustomPivotCancelled", TestPlayer.Run("type PivotPositionField 0.3", "click PivotCancelButton", "frames 10"));
            Assert.Equal(at, model.localPosition);
            Assert.False(ElementManager.Instance.TryGetPivotModifier(out _));
            Assert.Equal(AdvancedToolsMode.Object, UIManager.Instance.AdvancedTools.CurrentMode);
        }

        [Fact]
        public void ClearingTheSelectionTurnsThePanelToTheStepTabWhoseViewpointIsCopiedToThePreviousSteps()
        {
            TextBoxWithPropertiesPanel("props14_spread@x.com");
            AddStep();
            TestPlayer.Run("press 20 20", "frames 1", "release", "frames 30");
            Assert.False(SelectionManager.Instance.IsSomethingSelected);
            Assert.Equal(AdvancedToolsMode.Steps, UIManager.Instance.AdvancedTools.CurrentMode);
            Assert.Equal(1, StageManager.Instance.CurrentStageIndex);

            string popup = TestPlayer.Run("click ViewpointCreateButton", "frames 30", "click ViewpointSpreadButton", "frames 30", "screen");
            Assert.Contains("Title: Apply changes to selected steps", popup);
            TestPlayer.Run("click Dropdown/Field", "click Dropdown/Menu/Option2", "click Apply", "frames 30");
            Assert.True(StageManager.Instance.Stages[0].IsViewpointActive());
        }

        [Fact]
        public void AGoToStepActionNeedsAStepOfTheJigAndAppliedToAllStepsIsInEachStep()
        {
            TextBoxWithPropertiesPanel("props14_gotostep@x.com");
            AddStep();
            GameObject box = SelectionManager.Instance.SelectedElement;
            string missing = TestPlayer.Run("click ActionCreateButton", "click ActionTypeDropdown/Field", "click ActionTypeDropdown/Menu/Option0",
                "type ActionStepField 3", "click ActionAddButton", "frames 10", "screen");
            Assert.Contains("Label: Step not found", missing);

            TestPlayer.Run("type ActionStepField 1", "click ActionApplyToAllSwitch", "click ActionAddButton", "frames 30");
            foreach (StageData step in StageManager.Instance.Stages)
            {
                var action = Assert.IsType<QuanoRen.Actions.GoToStageAction>(Assert.Single(StageManager.Instance.GetElementDataForStage(box, step).Actions));
                Assert.Equal("1", action.Value);
            }
        }

        [Fact]
        public void AnActionTypeThePlanDoesNotAllowIsMarkedAndChoosingItOpensTheUpgradePopup()
        {
            QuanoRen.Server.Host.SetTeamJigActions("props14_gated@x.com", true, true, false);
            TextBoxWithPropertiesPanel("props14_gated@x.com");
            TestPlayer.Run("click ActionCreateButton", "click ActionTypeDropdown/Field");
            var menu = UIManager.Instance.AdvancedTools.Q("ActionTypeDropdown").Query(className: "jig-dropdown__option").ToList();
            Assert.Equal(new[] { false, false, true }, menu.Select(option => option.ClassListContains("jig-dropdown__option--gated")).ToArray());

            TestPlayer.Run("click ActionTypeDropdown/Menu/Option2", "frames 30");
            Assert.True(UIController.Instance.MainCanvasController.GenericUpgradeDriverPopupController.gameObject.activeInHierarchy);
            Assert.Equal(-1, UIManager.Instance.AdvancedTools.Q<JigDropdown>("ActionTypeDropdown").SelectedIndex);
        }

        // Both cubes selected (the second by a Ctrl-click), a slider row of their shared material sets the value on each;
        // the step keeps it when the editor leaves the step. The slider's drag is the UI's: the test sets what it reports.
        [Fact]
        public void AMaterialSliderSetsTheValueOnEverySelectedModelAndTheStepKeepsIt()
        {
            CubeWithPropertiesPanel("props14_slider@x.com");
            string second = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "props14-cube2.glb");
            System.IO.File.WriteAllBytes(second, EditingViewTests.CubeGlb(1.2f));
            TestPlayer.Run("click AddToggle", "frames 5", $"pick {second}", "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120");
            var parts = ElementManager.Instance.JigElements.Where(e => e.CompareTag("element")).Cast<QuanoRen.JigElements.RenderedElement>().ToArray();
            Vector3 first = Camera.main.WorldToScreenPoint(parts[0].GetComponent<Collider>().bounds.center);
            TestPlayer.Run("keydown LeftControl", $"press {first.x} {first.y}", "frames 1", "release", "frames 30", "keyup LeftControl", "frames 1");
            Assert.Equal(2, SelectionManager.Instance.SelectionCount);
            // Actions are edited one element at a time: the action section only says so.
            Assert.False(UIManager.Instance.AdvancedTools.Q("ActionMultiSelectBanner").ClassListContains("jig-panel--hidden"));
            Assert.True(UIManager.Instance.AdvancedTools.Q("ActionCreateButton").ClassListContains("jig-panel--hidden"));

            var rows = UIManager.Instance.AdvancedTools.Query<MaterialSliderRow>().ToList();
            Assert.Equal(new[] { "Transparency", "Smoothness", "Metallic" }, rows.Select(r => r.Q<Label>("Label").text).ToArray());
            TestPlayer.Run("press MaterialRows/Slider", "move 30 0", "release", "frames 1");   // Metallic, the last row
            Assert.All(parts, part => Assert.Equal(0.8f, part.Renderer.material.GetFloat("_Metallic")));

            StageData step = StageManager.Instance.CurrentStage;
            AddStep();
            Assert.All(parts, part => Assert.Equal(0.8f, System.Convert.ToSingle(StageManager.Instance.GetElementDataForStage(part.gameObject, step)
                .Material.GetAllProperties().Single(p => p.Name == "_Metallic").Value)));
        }

        // A Google Drive or OneDrive link typed in the diffuse's upload popup is rewritten to its direct download before the
        // video player checks it (a Dropbox link: TheTexturePanelPuts...).
        [Fact]
        public void GoogleDriveAndOneDriveVideoLinksAreRewrittenToTheirDownloadsOnTheModel()
        {
            var tri = TriangleWithTexturePanel("props14_links@x.com");

            TestPlayer.Run("click ImportDiffuseButton", "frames 30", "type LinkInputField https://drive.google.com/file/d/1PumpVideo/view?usp=sharing",
                "click UploadPopupPrefab(Clone)/OkButton", "frames 10");
            Assert.Equal("https://drive.google.com/uc?export=download&id=1PumpVideo", tri.Video.GetUrl());

            TestPlayer.Run("click ImportDiffuseButton", "frames 30", "type LinkInputField https://1drv.ms/v/s!AbCd", "click UploadPopupPrefab(Clone)/OkButton", "frames 10");
            string shared = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("https://1drv.ms/v/s!AbCd")).TrimEnd('=');
            Assert.Equal($"https://api.onedrive.com/v1.0/shares/u!{shared}/root/content", tri.Video.GetUrl());
        }

        // The transition between the jig's two steps, chosen by its ribbon handle in edit mode: its motion type and duration.
        [Fact]
        public void ATransitionsMotionTypeAndDurationAreSetInItsTabAndADurationOutOfRangeIsClamped()
        {
            TextBoxWithPropertiesPanel("props14_motion@x.com");
            AddStep();
            string tab = TestPlayer.Run("click StageRibbonPanelController/EditButton", "frames 60", "click TransitionHandle0", "frames 30",
                "click MotionTypeDropdown/Field", "click MotionTypeDropdown/Menu/Option0", "type DurationField 2.5", "frames 10", "screen");
            Assert.Contains(Panel + "SubtitleRow/Subtitle: From step 1 to 2", tab);
            var transition = DataManager.Instance.JigData.JigStageData.TransitionOverrides["0"];
            Assert.Equal(("linear", 2.5f), (transition.EasingType, transition.TransitionDuration));

            string clamped = TestPlayer.Run("type DurationField 900", "frames 10", "screen");
            Assert.Equal(10f, transition.TransitionDuration);   // TransitionData.MAX_DURATION
            Assert.Contains(Panel + "Body/TransitionMotionSection/DurationField/TextField: 10s", clamped);
        }

        // The texture panel's remove buttons take the picked normal map and diffuse image off the selected model and its
        // labels say so again.
        [Fact]
        public void TheTexturePanelsRemoveButtonsTakeTheNormalMapAndTheDiffuseImageOffTheModel()
        {
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "props14-bricks.png");
            System.IO.File.WriteAllBytes(png, new Texture2D(4, 2).EncodeToPNG());
            var tri = TriangleWithTexturePanel("props14_remove@x.com");
            TestPlayer.Run("pick " + png, "click ImportNormalButton", "click ImportDiffuseButton", "frames 30", "pick " + png,
                "click UploadPopupPrefab(Clone)/UploadFileButton", "frames 30");
            Assert.NotNull(tri.GetNormalTexture());
            Assert.NotNull(tri.GetDiffuseTexture());

            string removed = TestPlayer.Run("click NormalRemoveButton", "click DiffuseRemoveButton", "frames 10", "screen");
            Assert.Null(tri.GetNormalTexture());
            Assert.Null(tri.GetDiffuseTexture());
            Assert.Null(tri.Renderer.material.GetTexture("_BumpMap"));
            Assert.Contains("TexturePanelController/DiffuseNameLabel: No texture", removed);
            Assert.Contains("TexturePanelController/NormalNameLabel: No texture", removed);
        }

        // The jig link is read by the server for the app's Branch key, found by the app's name: the desktop build's.
        [Fact]
        public void AGoToJigActionTakesTheJigOfAKnownLinkAndAnUnknownLinkSaysItMightBeInvalid()
        {
            TextBoxWithPropertiesPanel("props14_gotojig@x.com");
            var model = SelectionManager.Instance.SelectedElement.GetComponent<JigElement>();
            string unknown = TestPlayer.Run("click ActionCreateButton", "click ActionTypeDropdown/Field", "click ActionTypeDropdown/Menu/Option2",
                "type ActionUrlField https://link.sharedscenes.example/j/nosuchjig", "click ActionAddButton", "frames 30", "screen");
            Assert.Contains("The link you used might be invalid. Please check and try again.", unknown);
            Assert.Empty(model.GetActionsForCurrentStage(false).actions ?? new System.Collections.Generic.List<QuanoRen.Actions.JigActionBase>());

            string id = DataManager.Instance.JigData.JigMetaData.Id;
            string known = TestPlayer.Run("click Ok", "frames 10", $"type ActionUrlField https://link.sharedscenes.example/j/{id}", "click ActionAddButton", "frames 30", "screen");
            var action = Assert.IsType<QuanoRen.Actions.GoToJigAction>(Assert.Single(model.GetActionsForCurrentStage(false).actions));
            Assert.Equal(id, action.JigId);
            Assert.Contains(Panel + "Body/ActionSection/ActionExisting/ActionExistingName: Go to Jig", known);
            Assert.Contains(Panel + "Body/ActionSection/ActionExisting/ActionExistingValue: Untitled", known);   // the linked jig's name
        }

        // The picker's saturation/value square's knob, wired to the handler its name gives, dragged to a point of its square
        // (the hue slider's drag is PlayerTests').
        [Fact]
        public void TheColourPickersSaturationSquareRecoloursTheBackgroundAndThePreview()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField props14_hue@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120",
                "click NavigationBar UI Toolkit/SettingsToggle", "frames 30", "click BackgroundColourSwatch", "frames 30", "type HexInputField #ff0000", "frames 10");
            var picker = UIController.Instance.MainCanvasController.GenericColorPicker;
            var preview = UITestKit.Get<UnityEngine.UI.Graphic>(picker, "_previewGraphic");

            // The square spans the knob's parent, 100 across from -50: a point 10 right of and above its middle is 60%
            // saturation and 60% value.
            string dragged = TestPlayer.Run("press GenericColorPicker/ColorJoystick", "move 10 10", "release", "frames 5", "screen");
            Color picked = Color.HSVToRGB(0f, 0.6f, 0.6f);
            Assert.Equal((picked, picked, picked), (picker.Color, preview.color, DataManager.Instance.JigData.JigSceneData.BackgroundColor));
            Assert.Contains("BackgroundColourHex/TextField: #" + ColorUtility.ToHtmlStringRGB(picked), dragged);
            Assert.Equal("#" + ColorUtility.ToHtmlStringRGB(picked), UITestKit.Get<TMPro.TMP_InputField>(picker, "_hexInputField").text);
        }

        // The Edit link opens the form on the existing action, its type chosen and its address filled in; adding again
        // replaces it.
        [Fact]
        public void TheEditLinkOpensTheTextBoxsActionInTheFormAndAddingReplacesIt()
        {
            TextBoxWithPropertiesPanel("props14_edit@x.com");
            var model = SelectionManager.Instance.SelectedElement.GetComponent<JigElement>();
            TestPlayer.Run("click ActionCreateButton", "click ActionTypeDropdown/Field", "click ActionTypeDropdown/Menu/Option1",
                "type ActionUrlField example.com/one", "click ActionAddButton", "frames 30");
            string form = TestPlayer.Run("click ActionEditLink", "frames 5", "screen");
            Assert.Contains("Analytics: ActionEditedStarted", form);
            Assert.Contains(Panel + "Body/ActionSection/ActionForm/ActionTypeDropdown/Field/Value: Go to URL", form);
            Assert.Contains(Panel + "Body/ActionSection/ActionForm/ActionUrlTarget/ActionUrlField/TextField: https://example.com/one", form);

            Assert.Contains("Analytics: ActionEditedSuccessful", TestPlayer.Run("type ActionUrlField example.com/two", "click ActionAddButton", "frames 30"));
            Assert.Equal("https://example.com/two", Assert.Single(model.GetActionsForCurrentStage(false).actions).Value);
        }

        // The material section's replicate button copies the model's colour and properties to the steps chosen in its
        // popup; reset takes the material's own values back.
        [Fact]
        public void TheMaterialIsReplicatedToThePreviousStepsAndResetTakesTheMaterialsOwnValuesBack()
        {
            CubeWithPropertiesPanel("props14_replicate@x.com");
            AddStep();
            var part = ElementManager.Instance.JigElements.Where(e => e.CompareTag("element")).Cast<QuanoRen.JigElements.RenderedElement>().Single();
            TestPlayer.Run("type Hex #ff0000", "frames 5");
            TestPlayer.Run("press MaterialRows/Slider", "move 30 0", "release", "frames 1");   // Metallic, the last row

            string applied = TestPlayer.Run("click MaterialReplicateButton", "frames 10", "click Dropdown/Field", "click Dropdown/Menu/Option2", "click Apply", "frames 30", "screen");
            Assert.Contains("NotificationPanelController/Text: Applied to all\nprevious steps!", applied);
            var first = StageManager.Instance.GetElementDataForStage(part.gameObject, StageManager.Instance.Stages[0]).Material;
            Assert.Equal(Color.red, first.GetColor());
            Assert.Equal(0.8f, System.Convert.ToSingle(first.GetAllProperties().Single(p => p.Name == "_Metallic").Value));

            Assert.Contains("Analytics: MaterialReset", TestPlayer.Run("click MaterialResetButton", "frames 10"));
            Assert.Equal((Color.white, 0f), (part.Renderer.material.color, part.Renderer.material.GetFloat("_Metallic")));
        }

        // A video file picked in the diffuse's upload popup is uploaded to the jig, checked by the video player at the
        // address the server gives it, and set on the model.
        [Fact]
        public void AVideoFilePickedInTheUploadPopupIsUploadedToTheJigAndSetOnTheModel()
        {
            string mp4 = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "props14-Pump.mp4");
            System.IO.File.WriteAllBytes(mp4, new byte[] { 0, 0, 0, 24, 102, 116, 121, 112, 109, 112, 52, 50 });
            var tri = TriangleWithTexturePanel("props14_video@x.com");

            TestPlayer.Run("click ImportDiffuseButton", "frames 30", "pick " + mp4, "click UploadPopupPrefab(Clone)/UploadFileButton", "frames 30");
            string jig = DataManager.Instance.JigData.JigMetaData.Id;
            Assert.True(tri.HasVideo);
            Assert.StartsWith($"/files/videos-{jig}/", tri.Video.GetUrl());   // the pipeline's output, its short address
            Assert.EndsWith("/props14-pump.mp4", tri.Video.GetUrl());
        }
    }
}
