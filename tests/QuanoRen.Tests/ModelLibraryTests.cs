using System.IO;
using System.Linq;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class ModelLibraryTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";
        const string Store = "MainCanvasController/ModelStorePanelController/";

        static string OpenWorkspace(string user)
        {
            TestPlayer.Start();
            return TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
        }

        [Fact]
        public void ImportingOwnGlbUploadsItForProcessingAndBringsItIntoTheStep()
        {
            OpenWorkspace("h16import");
            string glb = Path.Combine(Path.GetTempPath(), "h16-bracket.glb");
            File.WriteAllBytes(glb, EditingImportTests.TriangleGlb());
            string imported = TestPlayer.Run("click AddToggle", "frames 30", "pick " + glb, "click ImportCadItem", "frames 10", "click Buttons/Continue", "frames 10",
                "screen", "click ContinueButton", "frames 120");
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
    }
}
