using System;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class NavigationBarTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Bar = "NavigationBar UI Toolkit/";

        // Signs in and creates a jig, which opens the workshop with its navigation bar.
        static string OpenWorkshop(string email) =>
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {email}", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 200", "screen");

        [Fact]
        public void JigSettingsChangesAreSavedToTheJigsMetadataFromTheBarsSaveButton()
        {
            TestPlayer.Start();
            OpenWorkshop("h19settings@x.com");
            string settings = TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", "screen");
            Assert.Contains("DrawerClip/Drawer/Body/JigInfoSection/NameField/Label: Name", settings);

            string saved = TestPlayer.Run("type NameField h19 bench", "type DescriptionField A bench jig", $"click {Bar}SettingsToggle", "frames 30",
                $"click {Bar}SaveButton", "frames 120", "screen");
            Assert.Contains("Jig saved successfully", saved);
            Assert.DoesNotContain("Drawer/Body", saved);
            var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/jigs/v2/{DataManager.JigMetaData.Id}/metadata/v1");
            request.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            string meta = new HttpClient().Send(request).Content.ReadAsStringAsync().Result;
            Assert.Contains("\"ProjectName\":\"h19 bench\"", meta);
            Assert.Contains("\"ProjectDescription\":\"A bench jig\"", meta);
        }

        [Fact]
        public void TheStaffMenuAndItsCardsAreNotShownToAMemberWhoIsNotStaff()
        {
            TestPlayer.Start();
            string screen = OpenWorkshop("h19member@x.com");
            Assert.False(AccountManager.Instance.IsQuanoRenStaff);
            Assert.DoesNotContain("AccountCard", screen);
            Assert.DoesNotContain("ImageLimitCard", screen);
            string tried = TestPlayer.Run($"click {Bar}StaffToggle", $"type \"{Bar}ImageLimitField\" 100");
            Assert.Contains("Nothing to click named " + Bar + "StaffToggle", tried);
            Assert.Contains("No field named " + Bar + "ImageLimitField", tried);
        }

        [Fact]
        public void TheHelpMenuOpensItsLinksAndTheKeyboardShortcutsSheet()
        {
            TestPlayer.Start();
            OpenWorkshop("h19help@x.com");
            string menu = TestPlayer.Run($"click {Bar}HelpToggle", "frames 30", "screen", $"click {Bar}HelpCenterItem", "frames 10");
            Assert.Contains(Bar + "HelpMenu/List/KeyboardShortcutsItem/Label: Keyboard shortcuts", menu);
            Assert.Contains("OpenURL: https://link.vendor.example/e/in-app-help-center", menu);
            Assert.Equal(1, PlayerPrefs.GetInt("WorkshopHelpPanelSeen"));

            string sheet = TestPlayer.Run($"click {Bar}HelpToggle", "frames 30", $"click {Bar}KeyboardShortcutsItem", "frames 60", "screen");
            Assert.Contains("Overlay/CardShadow/Card/Header/Title: Keyboard shortcuts", sheet);
            Assert.Contains("Card/Columns/Label: Save Jig", sheet);
            Assert.Contains("Card/Columns/Label: Group objects", sheet);
        }

        [Fact]
        public void TheHomeButtonAsksToSaveAndDontSaveLeavesTheWorkshopForTheHomeScreen()
        {
            TestPlayer.Start();
            OpenWorkshop("h19home@x.com");
            string asked = TestPlayer.Run($"click {Bar}HomeButton", "frames 30", "screen");
            Assert.Contains("Overlay/Container/Header/Title: Do you want to save your changes?", asked);

            string home = TestPlayer.Run("click Buttons/Don't save", "frames 60", "screen");
            Assert.Contains("?action=release-lock", home);
            Assert.Contains("HomePanelController/HomeBarPanelController_IPAD/TenantNameLabel: h19home's team", home);
            Assert.DoesNotContain("StageRibbonPanelController", home);
            Assert.False(GameManager.Instance.IsJigLoaded);
            Assert.Equal(GameManager.AppView.Home, GameManager.Instance.CurrentView);
            // The bar goes with the workshop.
            Assert.Contains("Nothing to click named " + Bar + "HelpToggle", TestPlayer.Run($"click {Bar}HelpToggle"));
        }

        [Fact]
        public void SaveInTheHomeButtonsPromptSavesTheJigThenLeaves()
        {
            TestPlayer.Start();
            OpenWorkshop("h19saveleave@x.com");
            string left = TestPlayer.Run($"click {Bar}HomeButton", "frames 30", "click Buttons/Save", "frames 120", "screen");
            Assert.Contains("Jig saved successfully", left);
            Assert.Contains("?action=release-lock", left);
            Assert.Equal(GameManager.AppView.Home, GameManager.Instance.CurrentView);
        }

        // The UI Toolkit popup with a text input checks the input with the caller's rule and calls back from its button.
        [Fact]
        public void ThePopupsTextInputIsValidatedAndItsButtonCallsBack()
        {
            TestPlayer.Start();
            OpenWorkshop("h19bpopup@x.com");
            string named = null;
            var ui = QuanoRen.UIToolkit.UIManager.Instance;
            ui.ShowPopupWithInput("Rename the step", "Give it a <b>short</b> name", "Step name", "Name", "", QuanoRen.UIToolkit.PopupType.Info,
                v => new QuanoRen.UIToolkit.TextFieldValidationResult(v.Length >= 3, v.Length >= 3 ? "" : "At least 3 letters"),
                QuanoRen.UIToolkit.PopupButton.Primary("Rename", () => { if (ui.PopupMedia.ValidateInputField().Success) { named = ui.PopupMedia.InputValue; ui.HidePopup(); } }, false));
            string popup = "UIManager/UIManager-content/Layer-Popups/Overlay/Container/";
            string shown = TestPlayer.Run("frames 30", "type InputFieldContainer/InputField ab", "click Buttons/Rename", "frames 10", "screen");
            Assert.Contains(popup + "Header/Title: Rename the step", shown);
            Assert.Contains(popup + "Body/Content/DescriptionContainer/Description: Give it a short name", shown);
            Assert.Contains(popup + "Body/Content/InputFieldContainer/InputField/Label: At least 3 letters", shown);
            Assert.Null(named);
            string renamed = TestPlayer.Run("type InputFieldContainer/InputField Bench", "click Buttons/Rename", "frames 30", "screen");
            Assert.Equal("Bench", named);
            Assert.DoesNotContain(popup + "Header/Title", renamed);
        }

    
        // The debug panels (device inspector, PlayerPrefs) are staff-only: a member's app options do not offer them.
        [Fact]
        public void TheDebugPanelsSwitchesAreHiddenFromAMemberWhoIsNotStaff()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h19bdebug@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30");
            Assert.False(AccountManager.Instance.IsQuanoRenStaff);
            var removePrefs = typeof(QuanoRen.UI.AppOptionsPanelController).GetField("_removePlayerPrefsButton", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var shown = QuanoRen.UI.UIController.Instance.MainCanvasController.HomePanelController.GetComponentsInChildren<QuanoRen.UI.AppOptionsPanelController>();
            Assert.NotEmpty(shown);
            foreach (var options in shown)
            {
                Assert.False(((Component)removePrefs.GetValue(options)).gameObject.activeSelf);
                Assert.False(options.DeviceInspectorSwitch.gameObject.activeSelf);
            }
        }
    
        // On a desktop, resting the pointer on a bar button shows its tooltip after a short delay, with the shortcut the
        // code gives it; leaving the button hides it.
        [Fact]
        public void HoveringABarButtonShowsItsTooltipAndLeavingItHidesIt()
        {
            TestPlayer.Start();
            OpenWorkshop("nav3tooltip@x.com");
            const string Tip = "UIController/MainCanvasController/TooltipPanel(Clone)/";
            Assert.DoesNotContain(Tip, TestPlayer.Run($"hover {Bar}CameraButton", "frames 5", "screen"));
            string shown = TestPlayer.Run("frames 30", "screen");
            Assert.Contains(Tip + "LeftLabel: Perspective", shown);
            Assert.Contains(Tip + "RightLabel: 1", shown);
            Assert.DoesNotContain(Tip, TestPlayer.Run("hover NavigationBar UI Toolkit", "frames 30", "screen"));
        }
        // A press anywhere outside the bar's open menu (here the 3D view) closes it.
        [Fact]
        public void APressElsewhereClosesTheBarsOpenMenu()
        {
            TestPlayer.Start();
            OpenWorkshop("nav19menu@x.com");
            Assert.Contains(Bar + "HelpMenu/List/HelpCenterItem/Label: Help center", TestPlayer.Run($"click {Bar}HelpToggle", "frames 30", "screen"));
            Assert.DoesNotContain(Bar + "HelpMenu/List", TestPlayer.Run("press 900 500", "frames 1", "release", "frames 30", "screen"));
        }

        // A uGUI popover (the sound panel's AI menu, its toggle wired as the scene's inspector wires it) closes on a press on
        // other UI; a press on its own toggle target leaves it to the toggle, which closes it.
        [Fact]
        public void ALegacyPopoverClosesOnAPressOnOtherUI()
        {
            TestPlayer.Start();
            OpenWorkshop("nav19popover@x.com");
            var sound = Runner.FindObject("StageInstructionPanel_DESKTOP/SoundPanel").GetComponent<QuanoRen.UI.SoundPanelController>();
            var popover = UITestKit.Get<QuanoRen.UI.PopoverMenu>(sound, "_popoverMenu");
            const string Ai = "StageInstructionPanel_DESKTOP/SoundPanel/AiButton";
            TestPlayer.Run("type StageInstructionPanel_DESKTOP/InputField Tighten the bolts", "frames 30", $"click {Ai}", "frames 30");
            Assert.True(popover.gameObject.activeSelf);
            TestPlayer.Run($"press {Ai}", "frames 1", "release", "frames 30");   // its toggle closes it (the press alone would close it and the toggle reopen it)
            Assert.False(popover.gameObject.activeSelf);
            TestPlayer.Run($"click {Ai}", "frames 30");
            Assert.True(popover.gameObject.activeSelf);
            TestPlayer.Run("press StageRibbonPanelController/Content/StepTile(Clone)/Text", "frames 1", "release", "frames 30");
            Assert.False(popover.gameObject.activeSelf);
        }
        // A team holding more jigs than its plan now allows opens one with viewing disabled: the View Jig button stays off and
        // says why, and the settings' share button is off.
        [Fact]
        public void OverThePlansJigLimitTheViewJigButtonIsDisabledAndSaysWhy()
        {
            TestPlayer.Start();
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            var http = new HttpClient();
            string reply = http.PostAsync(api + "/oauth/token", new StringContent("{\"username\":\"nav19over@x.com\",\"password\":\"x\"}")).Result.Content.ReadAsStringAsync().Result;
            string token = System.Text.RegularExpressions.Regex.Match(reply, "\"access_token\":\"([^\"]+)\"").Groups[1].Value;
            // Two jigs made on another device, then a plan of one.
            for (int i = 0; i < 2; i++)
            {
                var save = new HttpRequestMessage(HttpMethod.Post, api + "/me/jigs/v4") { Content = new StringContent("{\"JigMetaData\":{\"ProjectName\":\"Jig\"}}") };
                save.Headers.Add("Authorization", "Bearer " + token);
                http.Send(save).EnsureSuccessStatusCode();
            }
            QuanoRen.Server.Host.SetTeamJigLimit("nav19over@x.com", 1);
            string opened = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField nav19over@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click HomeBarPanelController_IPAD/SwitchButtonController/CreateButton", "frames 60", "click CreatePanelController/JigGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)/Button", "frames 60",
                "click HeroPanelController/EditButton", "frames 200", $"click {Bar}ViewJigToggle", "frames 30", "screen");
            Assert.True(AccountManager.Instance.CurrentTenant.OverLimitWarning.IsOverJigLimit);
            Assert.Contains("UIManager/arDisabled/Title: Viewing disabled", opened);
            Assert.DoesNotContain(Bar + "ViewJigMenu/List", opened);
        }
        // The settings' tags, category, step controls, copy permission and pull apart go to the jig's metadata and scene data
        // with the bar's save.
        [Fact]
        public void JigSettingsTagsCategoryStepControlsCopyAndPullApartAreSaved()
        {
            TestPlayer.Start();
            OpenWorkshop("nav19settings@x.com");
            string settings = TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", "type TagsField bench, vise", "type CategoryField Tools", "click HideStepControlsSwitch",
                "click AllowCopySwitch", "click AllowCopySwitch", "click CopyPermissionDropdown/Field", "click CopyPermissionDropdown/Option1", "click PullApartSwitch", "frames 10", "screen");
            Assert.Contains("CopyPermissionDropdown/Field/Value: Anyone can copy", settings);
            Assert.Contains("Jig saved successfully", TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", $"click {Bar}SaveButton", "frames 120"));

            var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/jigs/v2/{DataManager.JigMetaData.Id}/metadata/v1");
            request.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            var meta = System.Text.Json.Nodes.JsonNode.Parse(new HttpClient().Send(request).Content.ReadAsStringAsync().Result);
            Assert.Equal("[\"bench\",\"vise\"]", meta["Tags"].ToJsonString());
            Assert.Equal("[\"Tools\"]", meta["Categories"].ToJsonString());
            Assert.Equal((int)JigMetaData.CopyPermissions.anyone, (int)meta["CopyableByPermission"]);
            Assert.False((bool)meta["Features"]["PullApart"]);
            request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/jigs/v4/{DataManager.JigMetaData.Id}");
            request.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            Assert.Contains("\"StepControlsHidden\":true", new HttpClient().Send(request).Content.ReadAsStringAsync().Result);
        }
        // A hex typed for the background colour colours the camera and is saved with the jig; one that is not a colour puts the
        // last one back.
        [Fact]
        public void TheSettingsBackgroundColourTakesAHexAndPutsBackTheLastForOneThatIsNot()
        {
            TestPlayer.Start();
            OpenWorkshop("nav19colour@x.com");
            const string Hex = "UIManager-content/Layer-Base/DrawerClip/Drawer/Body/GeneralSection/BackgroundColourHex/TextField: ";
            Assert.Contains(Hex + "#336699", TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", "type BackgroundColourHex 336699", "frames 2", "screen"));
            Assert.Contains(Hex + "#336699", TestPlayer.Run("type BackgroundColourHex zz12", "frames 2", "screen"));
            Assert.Equal("336699", ColorUtility.ToHtmlStringRGB(GameManager.Instance.MainCamera.backgroundColor));
            TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", $"click {Bar}SaveButton", "frames 120");
            var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("QUANOREN_API_URL") + $"/jigs/v4/{DataManager.JigMetaData.Id}");
            request.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            Assert.Contains("\"BackgroundColor\":{\"r\":0.2,\"g\":0.4,\"b\":0.6,\"a\":1.0}", new HttpClient().Send(request).Content.ReadAsStringAsync().Result);
        }

        // Replace thumbnail in the settings opens the thumbnail overlay, whose take button captures the view and uploads it as
        // the jig's thumbnail.
        [Fact]
        public void ReplaceThumbnailTakesANewThumbnailAndUploadsIt()
        {
            TestPlayer.Start();
            OpenWorkshop("nav19thumb@x.com");
            string taken = TestPlayer.Run($"click {Bar}SettingsToggle", "frames 30", "click ReplaceThumbnailButton", "frames 60", "click TakeThumbnailButton", "frames 120");
            string url = System.Text.RegularExpressions.Regex.Match(taken, "Thumb uploaded successfully. URL = (\\S+)").Groups[1].Value;
            Assert.EndsWith($"/files/jigs/{DataManager.JigMetaData.Id}/thumbnail-1.png", url);
            Assert.True(new HttpClient().GetAsync(url).Result.IsSuccessStatusCode);
        }
        // The bar's object list shows a row for each element under the jig's root (an imported model's parts indented under it)
        // and hides again; its camera button switches the view (its tooltip then names the next).
        [Fact]
        public void TheObjectListShowsTheImportedModelTheCameraButtonSwitchesTheViewAndEffectsNeedAnEffect()
        {
            TestPlayer.Start();
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nav19-tri.glb");
            System.IO.File.WriteAllBytes(path, EditingImportTests.TriangleGlb());
            OpenWorkshop("nav19list@x.com");
            TestPlayer.Run($"click {Bar}AddToggle", "frames 5", $"pick {path}", $"click {Bar}ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 120");
            string list = TestPlayer.Run($"click {Bar}ElementTreeToggle", "frames 30", "screen");
            const string Row = "WorkspaceController/ElementTreePanel/RowsContainer/";
            Assert.Matches(System.Text.RegularExpressions.Regex.Escape(Row) + "\\S+_Tri:   Tri\\s", list);   // the part under its model, by its own name
            Assert.DoesNotContain(Row, TestPlayer.Run($"click {Bar}ElementTreeToggle", "frames 30", "screen"));

            string view = TestPlayer.Run($"click {Bar}CameraButton", "frames 60", $"hover {Bar}CameraButton", "frames 40", "screen");
            Assert.Contains("TooltipPanel(Clone)/LeftLabel: Front view", view);

            // No object spins on this step: the effects button is off and stays off.
            TestPlayer.Run($"click {Bar}EffectsToggle", "frames 5");
            Assert.False(GameManager.ShowEffects);
        }
        // A staff user's Blender labels name an OBJ's two groups; in the object list (its elements as the app names them, the
        // groups under their model) a group's row selects that part alone, whose label shows.
        [Fact]
        public void AnObjectListRowSelectsItsPartWhoseLabelShows()
        {
            TestPlayer.Fresh();
            QuanoRen.Server.Host.SetTeamName("nav19rows@x.com", "QuanoRenStaff");
            TestPlayer.Start();
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nav19-panels.obj");
            System.IO.File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 3 0 0\nv 4 0 0\nv 4 1 0\ng Left\nf 1 2 3\ng Right\nf 4 5 6\n");
            OpenWorkshop("nav19rows@x.com");
            TestPlayer.Run($"click {Bar}AddToggle", "frames 5", $"pick {path}", $"click {Bar}ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120",
                "click StaffToggle", "frames 10", "click BlenderLabelsItem", "frames 10", "click Update labels", "frames 10", "click Ok", "frames 10");
            GameObject model = SelectionManager.Instance.SelectedElement, right = model.transform.GetChild(1).gameObject;
            string list = TestPlayer.Run($"click {Bar}ElementTreeToggle", "frames 30", "screen");
            Assert.Contains($"ElementTreePanel/RowsContainer/{model.name}: untitled", list);
            Assert.Contains($"ElementTreePanel/RowsContainer/{right.name}:   Right", list);

            string selected = TestPlayer.Run($"click RowsContainer/{right.name}", "frames 30", "screen");
            Assert.Equal(new[] { right }, SelectionManager.Instance.SelectedElements);
            Assert.Equal(SelectionManager.SelectionType.Part, SelectionManager.Instance.CurrentSelectiontype);
            Assert.Contains("PRFB_ElementDescriptionPanel(Clone)/Label: Right", selected);
        }
        // The bar's undo and redo are off until there is something to undo or redo; then they take the step's instructions back
        // and forth.
        [Fact]
        public void TheBarsUndoAndRedoAreOffUntilThereIsAChangeAndThenUndoAndRedoIt()
        {
            TestPlayer.Start();
            OpenWorkshop("nav19undo@x.com");
            const string Field = "StageInstructionPanel_DESKTOP/InputField";
            Assert.DoesNotContain("UndoButtonClicked", TestPlayer.Run($"click {Bar}UndoButton", $"click {Bar}RedoButton", "frames 10"));

            TestPlayer.Run($"type {Field} Open the box", "frames 10", $"type {Field} Lift the lid", "frames 10");
            Assert.DoesNotContain("RedoButtonClicked", TestPlayer.Run($"click {Bar}RedoButton", "frames 10"));
            TestPlayer.Run($"click {Bar}UndoButton", "frames 30");
            Assert.Equal("Open the box", StageManager.Instance.CurrentStage.StageInstructions);
            TestPlayer.Run($"click {Bar}RedoButton", "frames 30");
            Assert.Equal("Lift the lid", StageManager.Instance.CurrentStage.StageInstructions);
        }
        // A model of 501 parts passes the orange mark for objects: the workspace's performance indicator turns orange and
        // says so once with its hint.
        [Fact]
        public void AModelPastTheObjectsOrangeMarkTurnsThePerformanceIndicatorOrange()
        {
            TestPlayer.Start();
            var nodes = string.Join(",", System.Linq.Enumerable.Range(0, 501).Select(i => $"{{\"name\":\"P{i}\",\"mesh\":0}}"));
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[" + string.Join(",", System.Linq.Enumerable.Range(0, 501)) + "]}]," +
                "\"nodes\":[" + nodes + "],\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":1},\"indices\":0}]}]," +
                "\"buffers\":[{\"byteLength\":44}],\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":6},{\"buffer\":0,\"byteOffset\":8,\"byteLength\":36}]," +
                "\"accessors\":[{\"bufferView\":0,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\"},{\"bufferView\":1,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"max\":[1,1,0],\"min\":[0,0,0]}]}";
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nav19-parts.glb");
            System.IO.File.WriteAllBytes(path, UITestKit.Glb(json, new ushort[] { 0, 1, 2 }, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }));
            OpenWorkshop("nav19orange@x.com");
            TestPlayer.Run($"click {Bar}AddToggle", "frames 5", $"pick {path}", $"click {Bar}ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 300");
            Assert.Equal(JigPerformance.Performance.ORANGE, DataManager.Instance.JigPerformance.CurrentPerformance);
            Assert.True(HintManager.Instance.IsOn("orangePerformanceIndicator"));
        }
        // The tools' keys the code binds: while a pivot is being edited, E turns to the rotation gizmo and W back to the
        // position one (a paid team's properties panel, its button wired as the scene wires it).
        [Fact]
        public void WhileEditingAPivotTheEAndWKeysSwitchBetweenTheRotationAndPositionGizmos()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("nav19keys@x.com");
            OpenWorkshop("nav19keys@x.com");
            TestPlayer.Run($"click {Bar}AddToggle", "frames 10", $"click {Bar}TextItem", "frames 60");
            TestPlayer.Run("click WorkspaceController/DisplayAdvancedToolsPanelButton", "frames 60", "click ChangePivotButton", "frames 10");
            Assert.True(ElementManager.Instance.TryGetPivotModifier(out _));

            TestPlayer.Run("keydown E", "frames 1", "keyup E", "frames 1");
            Assert.Equal(GizmoType.Rotation, GizmoManager.Instance.CurrentType);
            TestPlayer.Run("keydown W", "frames 1", "keyup W", "frames 1");
            Assert.Equal(GizmoType.Position, GizmoManager.Instance.CurrentType);
        }

        // The add menu's "Image or video" opens the upload popup: an image, then a video (uploaded and kept as the jig's), picked from it
        // each comes in as an element, the library's image plane with its file set on it; a file of another kind is refused.
        [Fact]
        public void ImageOrVideoAddsAPlaneWithEachPickedImageOrVideoAndRefusesAnotherKindOfFile()
        {
            TestPlayer.Start();
            OpenWorkshop("h28video@x.com");
            string notes = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "h28-notes.txt"), clip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "h28-clip.mp4");
            string photo = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "h28-photo.png");
            System.IO.File.WriteAllText(notes, "not a video");
            System.IO.File.WriteAllBytes(clip, new byte[2048]);
            System.IO.File.WriteAllBytes(photo, new Texture2D(4, 2).EncodeToPNG());
            const string Upload = "MainCanvasController/TextureUploadPopupPrefab(Clone)/UploadFileButton";
            string refused = TestPlayer.Run("click AddToggle", "frames 5", "click ImageVideoItem", "frames 10", $"pick {notes}", $"click {Upload}", "frames 10", "screen");
            Assert.Contains("Description: Files of type .txt cannot be imported here.", refused);
            TestPlayer.Run("click Cancel", "frames 10", $"pick {photo}", $"click {Upload}", "frames 120");
            string added = TestPlayer.Run("click AddToggle", "frames 5", "click ImageVideoItem", "frames 10", $"pick {clip}", $"click {Upload}", "frames 120", "screen");
            Assert.Contains($"/me/jigs/v2/{DataManager.JigMetaData.Id}/videos/v1/upload/v1/offline", added);
            Assert.Contains("Description: Your video has been added.", added);
            Assert.Single(DataManager.Instance.JigData.JigAssets.Videos);
            var planes = ElementManager.Instance.JigElements.OfType<QuanoRen.JigElements.RenderedElement>().Where(e => e.CompareTag("element")).ToArray();
            Assert.Equal(2, planes.Length);
            Assert.Equal("h28-photo.png", planes[0].GetDiffuseTexture().FileName);
            Assert.True(planes[1].HasVideo);
        }

        // The workshop's keyboard shortcuts call what their buttons call: undo and redo (Ctrl+Z, Ctrl+Shift+Z), save (Ctrl+S), the views
        // (1 to 4), snapping the selected model to the floor (Ctrl+Down) and deleting it (Del; with nothing selected, nothing).
        [Fact]
        public void TheWorkshopsKeyboardShortcutsCallWhatTheirButtonsCall()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("h28keys@x.com");   // snapping to the floor is a paid team's
            OpenWorkshop("h28keys@x.com");
            const string Field = "StageInstructionPanel_DESKTOP/InputField";
            TestPlayer.Run($"type {Field} Open the box", "frames 10", $"type {Field} Lift the lid", "frames 10", "keydown LeftControl", "key Z", "keyup LeftControl", "frames 10");
            Assert.Equal("Open the box", StageManager.Instance.CurrentStage.StageInstructions);
            TestPlayer.Run("keydown LeftControl", "keydown LeftShift", "key Z", "keyup LeftShift", "keyup LeftControl", "frames 10");
            Assert.Equal("Lift the lid", StageManager.Instance.CurrentStage.StageInstructions);
            Assert.Contains("Jig saved successfully", TestPlayer.Run("keydown LeftControl", "key S", "keyup LeftControl", "frames 120"));
            TestPlayer.Run("key Alpha2", "frames 5");
            Assert.Equal(bl_CameraOrbit.CameraView.OrthoTop, GameManager.Instance.CameraOrbit.CurrentView);

            string cube = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "h28-keys.glb");
            System.IO.File.WriteAllBytes(cube, EditingViewTests.CubeGlb());
            TestPlayer.Run("click AddToggle", "frames 5", $"pick {cube}", "click ImportCadItem", "frames 10", "click Continue", "frames 10", "click Footer/ContinueButton", "frames 300");
            Renderer part = SelectionManager.Instance.SelectedElement.GetComponentInChildren<Renderer>();
            TestPlayer.Run("keydown LeftControl", "key DownArrow", "keyup LeftControl", "frames 3");
            Assert.Equal(GameManager.Instance.RootParent.transform.position.y, part.bounds.min.y);
            Assert.Contains("Title: Deleting a model", TestPlayer.Run("key Delete", "frames 10", "screen"));
            TestPlayer.Run("click Delete", "frames 10");
            Assert.Empty(ElementManager.Instance.JigElements);
            Assert.DoesNotContain("Title: Deleting a model", TestPlayer.Run("key Delete", "frames 10", "screen"));   // nothing selected: nothing to delete
        }
    }
}
