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
        const string SignIn = "MainCanvasController/SignupPanelController/", Panel = "AdvancedTools UI Toolkit/Panel/";

        // Signs in, creates a jig, adds a text box from the add menu (which selects it) and opens the properties panel
        // as its button in the workspace does (the scene wires that button; see the README). A paid team is made so
        // by the server's own test call before the sign-in.
        static string TextBoxWithPropertiesPanel(string email, bool paid = false)
        {
            TestPlayer.Start();
            if (paid) QuanoRen.Server.Host.SetTeamPaid(email);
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

            // The panel's colour button (the scene wires it) opens the colour picker, whose hex code recolours the text.
            panel.OnTextColorButtonClicked();
            TestPlayer.Run("frames 10", "type HexInputField #ff0000", "frames 10");
            Assert.Equal(Color.red, text.GetSavedDataForCurrentStage().FontColor);
            Assert.Equal(Color.red, UITestKit.Get<UnityEngine.UI.Graphic>(panel, "_textColorFeedbackGraphic").color);
        }

        [Fact]
        public void TheTexturePanelPutsAPickedNormalMapAndDiffuseImageThenADropboxVideoOnTheImportedModel()
        {
            string glb = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prop3-tri.glb"), png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prop3-bricks.png");
            System.IO.File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            System.IO.File.WriteAllBytes(png, new Texture2D(4, 2).EncodeToPNG());
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField prop3texture@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 120",
                "click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10",
                "click ContinueButton", "frames 120");
            var tri = Object.FindObjectsOfType<QuanoRen.JigElements.RenderedElement>().Single(e => e.name.EndsWith("_Tri"));
            // The toolbar colour picker's texture panel; its import buttons are the scene's (no field names them).
            var panel = UIController.Instance.MainCanvasController.ToolBarController.ColorPickerController.TexturePanelController;
            const string Labels = "ToolBarController/ColorPickerController/TexturePanelController/";

            TestPlayer.Run("pick " + png);
            panel.OnImportNormalButtonClicked();
            Assert.Equal("prop3-bricks.png", tri.GetNormalTexture().FileName);
            Assert.Equal(4, tri.Renderer.material.GetTexture("_BumpMap").width);

            // The diffuse opens the upload popup: an image file from it (its bytes read from the file: the popup hands
            // only the path) becomes the diffuse texture.
            panel.OnImportDiffuseButtonClicked();
            TestPlayer.Run("frames 30", "pick " + png);
            Object.FindObjectOfType<TextureUploadPopupController>().OnUploadFileButtonClicked();
            string image = TestPlayer.Run("frames 30", "screen");
            Assert.Equal("prop3-bricks.png", tri.GetDiffuseTexture().FileName);
            Assert.Contains(Labels + "DiffuseNameLabel: <color=#3b3b3b>prop3-bricks.png", image);

            // A Dropbox video link is rewritten to its direct download, checked by the video player and set on the model.
            panel.OnImportDiffuseButtonClicked();
            string video = TestPlayer.Run("frames 30", "type LinkInputField https://www.dropbox.com/s/abc123/pump.mp4?dl=0",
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
            UIController.Instance.MainCanvasController.WorkspaceController.OnDisplayAdvancedToolPanelButtonClicked();
            string screen = TestPlayer.Run("frames 30", "screen");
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
        }
    

        [Fact]
        public void AnImportedModelGetsThePipelinesMetadataOfItsMeshesAndMaterialsAppliedWithoutErrors()
        {
            TestPlayer.Start();
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prop4meta-cube.glb");
            System.IO.File.WriteAllBytes(path, EditingViewTests.CubeGlb());
            PlayerPrefs.SetInt("gltfFormatPopupSeen", 1);
            string import = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField prop4meta@x.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300", "click CreatePanelController/CreateJigButton_IPAD", "frames 300",
                "click AddToggle", "frames 5", $"pick {path}", "click ImportCadItem", "frames 10", "click ContinueButton", "frames 120");
            Assert.DoesNotContain("Cannot read MemeMetaFile", import);
            Assert.DoesNotContain("[MemeMeta] Mesh transform not found", import);
            Assert.Contains("[MemeMeta] No texture references", import);   // the cube's material reached, it has no texture
            var meta = DataManager.JigModelData.Models.Single().MemeMetaToApplyOnImport;
            var cube = meta.GetMeshData("Cube");
            Assert.Equal("Grey", meta.CreateMeshToMaterialDataMap()[cube].MaterialName);
        }
    }
}
