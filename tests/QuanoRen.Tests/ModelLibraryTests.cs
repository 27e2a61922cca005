using System.IO;
using System.Linq;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class ModelLibraryTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Store = "MainCanvasController/ModelStorePanelController/";
        const string Tile = Store + "ScrollGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)";

        static string OpenWorkspace(string user)
        {
            TestPlayer.Start();
            return TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
        }

        // Imports the test triangle as a .glb of that name through the add menu, optimisation left as offered.
        static string ImportTriangle(string fileName)
        {
            string glb = Path.Combine(Path.GetTempPath(), fileName);
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            return TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10",
                "click Footer/ContinueButton", "frames 120");
        }

        [Fact]
        public void ImportingOwnGlbUploadsItForProcessingAndBringsItIntoTheStep()
        {
            OpenWorkspace("h16import");
            string glb = Path.Combine(Path.GetTempPath(), "h16-bracket.glb");
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            string imported = TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10",
                "screen", "click Footer/ContinueButton", "frames 120");
            // The picked file is checked, the optimisation asked, uploaded to the pipeline, and the processed model downloaded.
            Assert.Contains("Importing h16-bracket.glb", imported);
            Assert.Contains("/models/offline?thumbnail=false&intent=jig-model-glb", imported);
            Assert.Matches(@"Downloaded 768/768 from \S+/files/models-", imported);
            // It comes in under an inner parent of the jig's root, its node as an element of the current step.
            JigModel model = DataManager.Instance.JigData.JigModelData.Models.Single();
            JigElement inner = Object.FindObjectsOfType<JigElement>().Single(e => e.IsInnerParent() && e.name.EndsWith("_InnerParent"));
            Assert.Same(GameManager.Instance.RootParent.transform, inner.transform.parent);
            JigElement tri = inner.GetComponentsInChildren<JigElement>().Single(e => e != inner);
            Assert.EndsWith("_Tri", tri.name);
            Assert.Equal(model.UID, tri.GetJigModel().UID);
            Assert.Contains(tri.gameObject, StageManager.Instance.CurrentStage.Elements.Keys);

            // A file of a type the config does not take says so.
            string txt = Path.Combine(Path.GetTempPath(), "h16-notes.txt");
            File.WriteAllText(txt, "hello");
            string refused = TestPlayer.Run("click AddToggle", "frames 30", "pick " + txt, "click ImportCadItem", "frames 10", "screen");
            Assert.Contains("Files of type .txt cannot be imported here.", refused);

            // Nor does one larger than the config's model size (50 MB).
            string big = Path.Combine(Path.GetTempPath(), "h16b-big.glb");
            using (FileStream f = File.Create(big)) f.SetLength(60L * 1024 * 1024);
            string tooLarge = TestPlayer.Run("click AddToggle", "frames 30", "pick " + big, "click ImportCadItem", "frames 10", "screen");
            File.Delete(big);
            Assert.Contains("File too large", tooLarge);
            Assert.Contains("h16b-big.glb is larger than the 50 MB allowed.", tooLarge);
            Assert.DoesNotContain("/models/offline", tooLarge);
        }

        [Fact]
        public void CancellingTheOptimisationChoiceImportsNothingAndTheChoiceGoesWithTheUpload()
        {
            OpenWorkspace("h16bopt");
            string glb = Path.Combine(Path.GetTempPath(), "h16b-part.glb");
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            string cancelled = TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10",
                "click CancelButton", "frames 30");
            Assert.DoesNotContain("/models/offline", cancelled);
            Assert.Empty(DataManager.Instance.JigData.JigModelData.Models);

            // No automatic optimisation, decimated to 0.3: the pipeline is asked for that.
            string chosen = TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10",
                "click AutoOptimizeSwitch", "click DecimateSwitch", "type DecimationValueField 0.3", "click Footer/ContinueButton", "frames 10");
            Assert.Contains("/models/offline?thumbnail=false&intent=jig-model-glb&skip-auto-optimization=true&has-decimation=true&decimation-rate=0.3&", chosen);
        }

        [Fact]
        public void SavingTheSelectedModelOpensThePopupWithACustomThumbnailFromTheOrbitCamera()
        {
            OpenWorkspace("h16bsave");
            ImportTriangle("h16b-save.glb");
            // The imported model is selected as a whole; the add menu's Save model opens the popup for it.
            string opened = TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/SaveModelItem", "frames 30");
            Assert.Contains("Analytics: TenantModelUploadButtonClicked", opened);
            SaveModelPopupController popup = UIController.Instance.MainCanvasController.SaveModelPopup;
            Assert.True(popup.gameObject.activeInHierarchy);
            TestPlayer.Run("click AddThumbnailButton", "frames 5");
            Assert.IsType<RenderTexture>(UITestKit.Get<UnityEngine.UI.RawImage>(popup, "_thumbnailImage").texture);
            Assert.True(UITestKit.Get<GameObject>(popup, "_shadowPlane").activeInHierarchy);
        }

        [Fact]
        public void APaidTeamsStoreShowsItsOwnLibrary()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h16bfree@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 60");
            // The server's own call makes the team pro with active billing; its next sign-in's token says so.
            int team = QuanoRen.Server.Host.SetTeamPaid("h16bfree@x.com");
            string opened = OpenWorkspace("h16bfree");
            Assert.True(AccountManager.Instance.ViewTenantLibraryAllowed);
            string api = System.Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            Assert.Contains($"HTTP Get {api}/tenants/v1/{team}/library/v2?visibility[eq]=tenant&sort=date_updated,desc", opened);
            Assert.DoesNotContain("visibility[eq]=public", opened);
            Assert.Equal(ModelStorePanelController.LibraryTypes.TenantLibrary, UIController.Instance.MainCanvasController.ModelStorePanelController.CurrentLibrary);
        }

        [Fact]
        public void TheStoreOpensFromTheAddMenuAndSearchesWhenTypingStops()
        {
            string opened = OpenWorkspace("h16store");
            Assert.DoesNotContain("Exception", opened);
            string api = System.Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            // Entering the workspace loads the public library (the team's needs a pro team) into the store's one grid.
            Assert.Contains($"HTTP Get {api}/tenants/v1/1/library/v2?visibility[eq]=public", opened);
            ModelStorePanelController store = UIController.Instance.MainCanvasController.ModelStorePanelController;
            Assert.True(UITestKit.Get<ScrollGridAdapter>(store, "_scrollGrid").IsInitialized);

            string shown = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60");
            Assert.True(store.IsVisible);
            Assert.Contains($"HTTP Get {api}/library/categories", shown);

            string typing = TestPlayer.Run($"type {Store}SearchInputField bo", "frames 10", $"type {Store}SearchInputField bolt");
            Assert.DoesNotContain("display_name", typing);
            string stopped = TestPlayer.Run("frames 60");
            Assert.Contains("display_name[like]=%2Abolt%2A", stopped);
            Assert.DoesNotContain("%2Abo%2A", stopped);
        }

        [Fact]
        public void TheStoresHelpButtonsAndLinksOpenTheirPages()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.SetTeamPaid("lib16_links@x.com");
            OpenWorkspace("lib16_links");
            // The team's library is empty: its onboarding shows, with its learn more.
            string pages = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", $"click {Store}OnboardingPanel/TeamOnboardingLearnMoreButton",
                $"click {Store}ManageTenantLibraryLink", $"click {Store}HelpButton", $"click {Store}DownloadLinkButton", $"click {Store}GoToDashboardButton");
            Assert.Contains("OpenURL: https://links.example/e/model-library-help", pages);
            Assert.Contains("OpenURL: https://dashboard.quanoren.com/library", pages);
            Assert.Contains("OpenURL: https://links.example/e/import-guidelines", pages);
            Assert.Contains("OpenURL: https://links.example/e/download-desktop", pages);
            Assert.Contains("OpenURL: https://dashboard.quanoren.com\n", pages);
        }

        [Fact]
        public void ALibraryModelShowsAsATileAndClickingItLoadsItIntoTheStep()
        {
            TestPlayer.Start();
            QuanoRen.Server.Host.AddLibraryModel(1, "Lib3 Hinge", "public", "hinge.glb", EditingImportTests.TriangleGlb(), null);
            OpenWorkspace("lib3tile");
            // The public library is every team's: the model is found by its name.
            string shown = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", $"type {Store}SearchInputField Lib3 Hinge", "frames 60", "screen");
            Assert.Contains(Tile + "/Label: Lib3 Hinge", shown);
            Assert.Contains(Store + "ImportRestrictionLabel: .GLB .OBJ / 50MB max.", shown);

            // The tile's button loads the public model: the store closes and the model is downloaded into the current step.
            string loaded = TestPlayer.Run("click " + Tile, "frames 120");
            Assert.Contains("(Downloading Lib3 Hinge.", loaded);
            Assert.Contains("Analytics: LibraryModelLoaded", loaded);
            Assert.False(UIController.Instance.MainCanvasController.ModelStorePanelController.IsVisible);
            JigModel model = DataManager.Instance.JigData.JigModelData.Models.Single();
            JigElement tri = Object.FindObjectsOfType<JigElement>().Single(e => !e.IsInnerParent() && e.GetJigModel()?.UID == model.UID);
            Assert.Contains(tri.gameObject, StageManager.Instance.CurrentStage.Elements.Keys);
        }

        [Fact]
        public void SavingTheSelectedModelToTheLibraryPutsItOnTheServerWithItsThumbnailAndItShowsInTheTeamsLibrary()
        {
            // A pro team (the server's own call; its next sign-in's token says so) may view its team library.
            int team = QuanoRen.Server.Host.SetTeamPaid("lib3save@x.com");
            int brackets = QuanoRen.Server.Host.AddLibraryCategory(team, "Lib3 Brackets");
            OpenWorkspace("lib3save");
            ImportTriangle("lib3-widget.glb");
            TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/SaveModelItem", "frames 30");
            string api = System.Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            // Named, given a thumbnail and put in one of the team's categories.
            string saved = TestPlayer.Run("type SaveModelPopup/ModelNameInputfield Lib3 Widget", "click AddThumbnailButton", "frames 5",
                "click SaveModelPopup/TenantCategoryDropdown", "click Item 1: Lib3 Brackets", "click SaveModelPopup/SaveButton", "frames 120");
            Assert.Contains($"HTTP Post {api}/tenants/v1/{team}/library/v1 ({{\"Id\":0,\"TenantId\":{team},\"DisplayName\":\"Lib3 Widget\",\"Visibility\":\"tenant\"", saved);
            Assert.Contains($"\"Categories\":[{brackets}]", saved);
            int id = int.Parse(System.Text.RegularExpressions.Regex.Match(saved, @"Lib3 Widget: Model uploaded successfully. Id = (\d+)").Groups[1].Value);
            Assert.Contains($"{id}: Thumbnail uploaded successfully. URL = {api}/files/library/{id}/model-{id}.png", saved);
            Assert.False(UIController.Instance.MainCanvasController.SaveModelPopup.gameObject.activeInHierarchy);

            // The team library, loaded again from the team models button, shows it as a tile with its thumbnail.
            string library = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", $"click {Store}TeamModelsButton", "frames 60", "screen");
            Assert.Contains($"HTTP Get {api}/files/library/{id}/model-{id}.png", library);
            Assert.Contains(Store + "ScrollGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)/Label: Lib3 Widget", library);
        }

        // The upload's analytics send the entry's values (its Vector3s too), and the indicator goes once it is saved.
        [Fact]
        public void SavingToTheLibrarySendsTheEntrysValuesAndTheIndicatorGoes()
        {
            QuanoRen.Server.Host.SetTeamPaid("lib20_save@x.com");
            OpenWorkspace("lib20_save");
            ImportTriangle("lib20-plate.glb");
            string saved = TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/SaveModelItem", "frames 30", "type SaveModelPopup/ModelNameInputfield Lib20 Plate",
                "click SaveModelPopup/SaveButton", "frames 120", "screen");
            Assert.Contains("/TenantModelUploaded?ver=1.0.0&meta=p1,{\"Id\"", saved);
            Assert.DoesNotContain("Saving to library...", saved);
        }

        [Fact]
        public void ATeamModelsTileOpensItsDetailsFromWhichItIsAddedToTheJigOrDeleted()
        {
            int team = QuanoRen.Server.Host.SetTeamPaid("lib3hero@x.com");
            int id = QuanoRen.Server.Host.AddLibraryModel(team, "Lib3 Gear", "tenant", "gear.glb", EditingImportTests.TriangleGlb(), null);
            OpenWorkspace("lib3hero");
            string details = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", "click " + Tile, "frames 30", "screen");
            Assert.Contains("NameLabel: Lib3 Gear", details);
            Assert.Contains("EmailLabel: QuanoRen", details);
            Assert.Contains("FileNameLabel: gear.glb", details);
            Assert.Contains("FileSizeLabel: 768 bytes", details);

            string added = TestPlayer.Run("click ModelHeroPanel/AddToJigButton", "frames 120");
            Assert.Contains("(Downloading Lib3 Gear.", added);
            Assert.Equal(id, DataManager.Instance.JigData.JigModelData.Models.Single().LibraryEntryId);

            string api = System.Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            string deleted = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", "click " + Tile, "frames 30",
                "click ModelHeroPanel/DeleteButton", "frames 10", "click Buttons/Delete object", "frames 60");
            Assert.Contains($"HTTP Delete {api}/tenants/v1/{team}/library/v1/{id}", deleted);
            Assert.Null(Runner.FindObject(Tile));
        }

        [Fact]
        public void ReplacingTheSelectedModelWithALibraryModelPutsItInTheOriginalsPlace()
        {
            int team = QuanoRen.Server.Host.SetTeamPaid("lib3swap@x.com");
            QuanoRen.Server.Host.AddLibraryModel(team, "Lib3 Cog", "tenant", "cog.glb", EditingImportTests.TriangleGlb(), null);
            OpenWorkspace("lib3swap");
            ImportTriangle("lib3-old.glb");
            JigModel old = DataManager.Instance.JigData.JigModelData.Models.Single();
            JigElement original = Object.FindObjectsOfType<JigElement>().Single(e => e.IsInnerParent() && e.GetJigModel()?.UID == old.UID);
            Vector3 place = StageManager.Instance.CurrentStage.Elements[original.gameObject].Position;
            string replaced = TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/ReplaceModelItem", "frames 30", "click ReplaceObjectPopupController/LibraryButton", "frames 60",
                "click " + Tile, "frames 30", "click ModelHeroPanel/AddToJigButton", "frames 120");
            Assert.Contains("(Downloading Lib3 Cog.", replaced);
            // The original is gone from the step; the library model's inner parent takes its step data (its place).
            Assert.True(original == null);
            Assert.False(GameManager.Instance.IsReplacing);
            JigModel cog = DataManager.Instance.JigData.JigModelData.Models.Single(x => x.ModelName == "Lib3 Cog");
            var inStep = StageManager.Instance.CurrentStage.Elements;
            Assert.DoesNotContain(inStep.Keys, g => g.GetComponent<JigElement>().GetJigModel()?.UID == old.UID);
            GameObject swapped = inStep.Keys.Single(g => g.GetComponent<JigElement>().IsInnerParent() && g.GetComponent<JigElement>().GetJigModel()?.UID == cog.UID);
            Assert.Equal(place, inStep[swapped].Position);
        }

        [Fact]
        public void ChoosingACategoryLoadsOnlyThatCategorysModels()
        {
            TestPlayer.Start();
            int team = QuanoRen.Server.Host.SetTeamPaid("lib16_cat@x.com");
            int fasteners = QuanoRen.Server.Host.AddLibraryCategory(team, "Fasteners");
            int motors = QuanoRen.Server.Host.AddLibraryCategory(team, "Motors");
            QuanoRen.Server.Host.AddLibraryModel(team, "Lib16 Bolt", "tenant", "bolt.glb", EditingImportTests.TriangleGlb(), null, fasteners);
            QuanoRen.Server.Host.AddLibraryModel(team, "Lib16 Stepper", "tenant", "stepper.glb", EditingImportTests.TriangleGlb(), null, motors);
            OpenWorkspace("lib16_cat");
            // Opening the store fetches the categories; each shows as a button by its name.
            string shown = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", "screen");
            Assert.Contains($"{Store}CategoryPanelController/ButtonsContainer/{fasteners}/Label: Fasteners", shown);
            Assert.Contains($"{Store}CategoryPanelController/ButtonsContainer/{motors}/Label: Motors", shown);

            string chosen = TestPlayer.Run($"click {Store}CategoryPanelController/ButtonsContainer/{motors}", "frames 60", "screen");
            Assert.Contains($"/tenants/v1/{team}/library/v2?visibility[eq]=tenant&categories[intersects]={motors}&sort=date_updated,desc", chosen);
            Assert.Contains(Tile + "/Label: Lib16 Stepper", chosen);
            Assert.DoesNotContain("Lib16 Bolt", chosen);
            Assert.Equal(motors, UIController.Instance.MainCanvasController.ModelStorePanelController.GetCurrentCategoryIndex(ModelStorePanelController.LibraryTypes.TenantLibrary));
        }

        [Fact]
        public void ScrollingTheGridBindsTheTilesComingIntoViewAndLoadsTheirThumbnails()
        {
            int team = QuanoRen.Server.Host.SetTeamPaid("lib16_page@x.com");
            byte[] png = System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
            int[] ids = Enumerable.Range(0, 30).Select(i => QuanoRen.Server.Host.AddLibraryModel(team, $"Lib16 Part {i}", "tenant", $"p{i}.glb", EditingImportTests.TriangleGlb(), png)).ToArray();
            string first = OpenWorkspace("lib16_page") + TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", "screen");
            ScrollGridAdapter grid = UITestKit.Get<ScrollGridAdapter>(UIController.Instance.MainCanvasController.ModelStorePanelController, "_scrollGrid");
            Assert.Equal(30, grid.CellsCount);
            int[] Shown(string screen) => System.Text.RegularExpressions.Regex.Matches(screen, @"/Label: Lib16 Part (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            int[] before = Shown(first);
            Assert.InRange(before.Length, 1, 5);
            Assert.Contains($"/files/library/{ids[before[0]]}/model-{ids[before[0]]}.png", first);
            Assert.DoesNotContain($"/files/library/{ids[(before[0] + 15) % 30]}/", first);

            // Dragging the grid up brings later tiles into view: their cells are bound and their thumbnails fetched.
            string scrolled = TestPlayer.Run($"press {Store}ScrollGrid", "move 400 2000", "release", "frames 30", "screen");
            int[] after = Shown(scrolled);
            Assert.NotEmpty(after);
            Assert.Empty(after.Intersect(before));
            foreach (int part in after)
                Assert.Contains($"/files/library/{ids[part]}/model-{ids[part]}.png", scrolled);
        }

        [Fact]
        public void GoingBackToALibraryAlreadyLoadedShowsItsCachedEntriesWithoutAskingTheServer()
        {
            int team = QuanoRen.Server.Host.SetTeamPaid("lib16_cache@x.com");
            QuanoRen.Server.Host.AddLibraryModel(team, "Lib16 Clamp", "tenant", "clamp.glb", EditingImportTests.TriangleGlb(), null);
            OpenWorkspace("lib16_cache");
            TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60");
            string pub = TestPlayer.Run($"click {Store}PublicModelsButton", "frames 60", "screen");
            Assert.Contains("library/v2?visibility[eq]=public", pub);
            Assert.DoesNotContain("Lib16 Clamp", pub);

            string back = TestPlayer.Run($"click {Store}TeamModelsButton", "frames 60", "screen");
            Assert.DoesNotContain("library/v2?visibility", back);
            Assert.Contains(Tile + "/Label: Lib16 Clamp", back);
        }

        [Fact]
        public void SavingAModelTheTeamLibraryHoldsAlreadyOffersToReplaceThatEntry()
        {
            int team = QuanoRen.Server.Host.SetTeamPaid("lib16_replace@x.com");
            OpenWorkspace("lib16_replace");
            ImportTriangle("lib16-spacer.glb");
            string first = TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/SaveModelItem", "frames 30", "type SaveModelPopup/ModelNameInputfield Lib16 Spacer",
                "click SaveModelPopup/SaveButton", "frames 120");
            // An ordinary team's model goes to its own library: only staff are asked about the public one.
            Assert.DoesNotContain("Public or team library?", first);
            int id = int.Parse(System.Text.RegularExpressions.Regex.Match(first, @"Lib16 Spacer: Model uploaded successfully. Id = (\d+)").Groups[1].Value);

            string again = TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/SaveModelItem", "frames 30", "type SaveModelPopup/ModelNameInputfield Lib16 Spacer v2",
                "click SaveModelPopup/SaveButton", "frames 60", "screen");
            Assert.Contains("You already have this 3D object in your library (Lib16 Spacer)", again);
            string api = System.Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            string replaced = TestPlayer.Run("click Buttons/Replace", "frames 120", "click AddToggle", "frames 30", "click LibraryItem", "frames 60", "screen");
            Assert.Contains($"HTTP Put {api}/tenants/v1/{team}/library/v1/{id}", replaced);
            Assert.Contains(Tile + "/Label: Lib16 Spacer v2", replaced);
            Assert.Equal(1, UITestKit.Get<ScrollGridAdapter>(UIController.Instance.MainCanvasController.ModelStorePanelController, "_scrollGrid").CellsCount);
        }

        [Fact]
        public void ReplacingAModelWithAnImportPutsTheImportInItsPlace()
        {
            OpenWorkspace("lib16_swapimport");
            ImportTriangle("lib16-old.glb");
            JigModel old = DataManager.Instance.JigData.JigModelData.Models.Single();
            JigElement original = Object.FindObjectsOfType<JigElement>().Single(e => e.IsInnerParent() && e.GetJigModel()?.UID == old.UID);
            Vector3 place = StageManager.Instance.CurrentStage.Elements[original.gameObject].Position;
            // The popup's hide button leaves the model as it is.
            TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/ReplaceModelItem", "frames 30", "click ReplaceObjectPopupController/HideButton", "frames 30");
            Assert.False(UIController.Instance.MainCanvasController.ReplaceObjectPopup.gameObject.activeInHierarchy);
            Assert.False(original == null);

            string glb = Path.Combine(Path.GetTempPath(), "lib16-new.glb");
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            string replaced = TestPlayer.Run("click AddToggle", "frames 30", "click AddMenu/ReplaceModelItem", "frames 30", "pick " + glb,
                "click ReplaceObjectPopupController/ImportCADButton", "frames 10", "click Footer/ContinueButton", "frames 180");
            Assert.Contains("/models/offline", replaced);
            Assert.True(original == null);
            Assert.False(GameManager.Instance.IsReplacing);
            JigModel added = DataManager.Instance.JigData.JigModelData.Models.Single(x => x.UID != old.UID);
            var inStep = StageManager.Instance.CurrentStage.Elements;
            GameObject swapped = inStep.Keys.Single(g => g.GetComponent<JigElement>().IsInnerParent() && g.GetComponent<JigElement>().GetJigModel()?.UID == added.UID);
            Assert.Equal(place, inStep[swapped].Position);
        }

        [Fact]
        public void CancellingTheUploadFromTheLoadingIndicatorImportsNothing()
        {
            OpenWorkspace("lib16_cancel");
            string glb = Path.Combine(Path.GetTempPath(), "lib16-cancel.glb");
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            string sent = TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10",
                "click Footer/ContinueButton", "screen");
            Assert.Contains("Upload for processing...", sent);
            string cancelled = TestPlayer.Run("click LoadingIndicatorCanvasController/CancelButton", "frames 120", "screen");
            Assert.DoesNotContain("/me/jigs/offline/", cancelled);
            Assert.DoesNotContain("Upload for processing...", cancelled);
            Assert.DoesNotContain(Object.FindObjectsOfType<JigElement>(), e => e.name.EndsWith("_Tri"));
        }

        [Fact]
        public void ImportingAnObjGoesThroughTheGlbPipelineAndBringsItsGroupsIn()
        {
            OpenWorkspace("lib16_obj");
            string obj = Path.Combine(Path.GetTempPath(), "lib16-plate.obj");
            File.WriteAllText(obj, "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\ng Panel\nusemtl Blue\nf 1 2 3 4\ng Tip\nf -4 -3 -2\n");
            string imported = TestPlayer.Run("click AddToggle", "frames 30", "pick " + obj, "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120");
            Assert.Contains("/models/offline?thumbnail=false&intent=jig-model-glb&", imported);
            Assert.Matches(@"Downloaded \d+/\d+ from \S+lib16-plate\.glb", imported);
            // Each group comes in as an element under the model's inner parent, its faces fanned into triangles.
            JigModel model = DataManager.Instance.JigData.JigModelData.Models.Single();
            JigElement[] parts = Object.FindObjectsOfType<JigElement>().Where(e => !e.IsInnerParent() && e.GetJigModel()?.UID == model.UID).ToArray();
            JigElement panel = parts.Single(e => e.name.EndsWith("_Panel"));
            Assert.Equal(6, panel.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            Assert.Equal(3, parts.Single(e => e.name.EndsWith("_Tip")).GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            Assert.Contains(panel.gameObject, StageManager.Instance.CurrentStage.Elements.Keys);
        }

        [Fact]
        public void ATeamAtItsStorageLimitIsToldSoInsteadOfImporting()
        {
            TestPlayer.Start();
            int team = QuanoRen.Server.Host.SetTeamStorageLimit("lib16_full@x.com", 1);
            OpenWorkspace("lib16_full");
            string free = TestPlayer.Run("click AddToggle", "frames 30", "click ImportCadItem", "frames 10", "screen");
            Assert.Contains($"/tenants/v1/{team}/storage", free);
            Assert.DoesNotContain("You've reached your storage limit", free);

            // Its files now take up its 1 MB: the import (and the library) stop at the storage popup.
            QuanoRen.Server.Host.AddLibraryModel(team, "Lib16 Big", "tenant", "big.glb", new byte[1024 * 1024], null);
            string glb = Path.Combine(Path.GetTempPath(), "lib16-full.glb");
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            string full = TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "screen");
            Assert.Contains("You've reached your storage limit", full);
            Assert.Contains("You current plan is limited to 1", full);
            Assert.DoesNotContain("/models/offline", full);
        }
    }
}
