using System.IO;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class EditingImportTests
    {
        // The upload popup's file button checks the file picked: a model is neither an image nor a video, and an image over
        // the 10 MB allowed is too large; a popup says which.
        [Fact]
        public void TheUploadPopupRefusesAFileOfAnotherKindAndAnImageTooLarge()
        {
            string big = Path.Combine(Path.GetTempPath(), "edit-import-big.png");
            File.WriteAllBytes(big, new byte[11 * 1024 * 1024]);
            PropertiesPanelTests.TriangleWithTexturePanel("editimport_pick@x.com");
            string wrong = TestPlayer.Run("click ImportDiffuseButton", "frames 30", "pick model.glb", "click UploadPopupPrefab(Clone)/UploadFileButton", "frames 10", "screen");
            Assert.Contains("Title: Unsupported file", wrong);
            Assert.Contains("Description: Files of type .glb cannot be imported here.", wrong);
            string large = TestPlayer.Run("click Cancel", "frames 10", "pick " + big, "click UploadPopupPrefab(Clone)/UploadFileButton", "frames 10", "screen");
            Assert.Contains("Title: File too large", large);
            Assert.Contains("Description: edit-import-big.png is larger than the 10 MB allowed.", large);
        }
        // A one-triangle .glb (a red material, the node moved 1 along x) built by hand: JSON chunk, then BIN chunk.
        internal static byte[] TriangleGlb()
        {
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}]," +
                "\"nodes\":[{\"name\":\"Tri\",\"mesh\":0,\"translation\":[1,0,0]}]," +
                "\"meshes\":[{\"name\":\"TriMesh\",\"primitives\":[{\"attributes\":{\"POSITION\":1},\"indices\":0,\"material\":0}]}]," +
                "\"materials\":[{\"name\":\"Red\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[1,0,0,1],\"metallicFactor\":0.25,\"roughnessFactor\":0.5}}]," +
                "\"buffers\":[{\"byteLength\":44}]," +
                "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":6,\"target\":34963},{\"buffer\":0,\"byteOffset\":8,\"byteLength\":36,\"target\":34962}]," +
                "\"accessors\":[{\"bufferView\":0,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\",\"max\":[2],\"min\":[0]}," +
                "{\"bufferView\":1,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"max\":[1,1,0],\"min\":[0,0,0]}]}";
            return UITestKit.Glb(json, new ushort[] { 0, 1, 2 }, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 });
        }

        // The triangle imported from the add menu is mirrored into the app's left-handed space (its node and mesh), with
        // its material's colour; a file that is no .glb is refused with the reader's message.
        [Fact]
        public void AnImportedGlbBecomesAMirroredModelWithItsMeshAndMaterialAndABrokenOneIsRefused()
        {
            string broken = Path.Combine(Path.GetTempPath(), "edit-import-broken.glb");
            File.WriteAllBytes(broken, new byte[] { 1, 2, 3 });
            var tri = PropertiesPanelTests.TriangleWithTexturePanel("editimport_glb@x.com");
            UnityEngine.Mesh mesh = tri.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.vertices[1]);
            Assert.Equal(new[] { 0, 2, 1 }, mesh.triangles);
            Assert.Equal(Color.red, tri.Renderer.material.color);
            string refused = TestPlayer.Run("click AddToggle", "frames 5", "pick " + broken, "click ImportCadItem", "frames 10", "click Footer/ContinueButton", "frames 120", "screen");
            Assert.Contains("Title: Oops...", refused);
            Assert.Contains("Description: " + QuanoRen.JigWorkshop.GLB.GLBModelLoaderUtils.InvalidFileMessage.Split('\n')[0], refused);
        }

        // A free team imports the formats AccountManager allows it (.glb, .obj, as its label says); a paid team also a .stl.
        [Fact]
        public void AFreeTeamsImportRefusesAStlThatAPaidTeamsTakes()
        {
            const string SignIn = "SignUpOverlay/SignupPanelController/";
            string stl = Path.Combine(Path.GetTempPath(), "h28-part.stl");
            File.WriteAllText(stl, "solid part\nendsolid part\n");
            foreach (string user in new[] { "h28free", "h28paid" })
            {
                TestPlayer.Start();
                if (user == "h28paid") QuanoRen.Server.Host.SetTeamPaid(user + "@x.com");
                string import = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                    "click CreatePanelController/CreateJigButton_IPAD", "frames 200", "click AddToggle", "frames 5", $"pick {stl}", "click ImportCadItem", "frames 30", "screen");
                Assert.Equal(user == "h28free", import.Contains("Description: Files of type .stl cannot be imported here."));
            }
        }
    }
}
