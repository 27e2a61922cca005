using System.Linq;
using QuanoRen.Core.Data;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class JigModelTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";
        const string Tile = "MainCanvasController/ModelStorePanelController/ScrollGrid/Content/CellGroupPrefab(Clone)/CellPrefab(Clone)";

        [Fact]
        public void ALibraryModelAddedTwiceIsTwoModelsOfTheJigEachWithItsOwnIds()
        {
            TestPlayer.Start();
            int id = QuanoRen.Server.Host.AddLibraryModel(1, "Jm Washer", "public", "washer.glb", EditingImportTests.TriangleGlb(), null);
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField jm_twice@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            for (int i = 0; i < 2; i++)
                TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60", "type MainCanvasController/ModelStorePanelController/SearchInputField Jm Washer",
                    "frames 60", "click " + Tile, "frames 120");

            // Both come from the one entry; each is a model of its own, its meshes and elements apart from the other's.
            JigModel[] models = DataManager.Instance.JigData.JigModelData.Models.ToArray();
            Assert.Equal(2, models.Length);
            Assert.All(models, m => Assert.Equal(id, m.LibraryEntryId));
            Assert.NotEqual(models[0].UID, models[1].UID);
            Assert.NotEmpty(models[1].SubMeshes);
            Assert.Empty(models[0].SubMeshes.Select(s => s.UID).Intersect(models[1].SubMeshes.Select(s => s.UID)));
            foreach (JigModel model in models)
                Assert.Contains(StageManager.Instance.CurrentStage.Elements.Keys, g => !g.GetComponent<JigElement>().IsInnerParent() && g.GetComponent<JigElement>().GetJigModel()?.UID == model.UID);
        }
    }
}
