using System;
using System.Collections;
using System.IO;
using System.Threading;
using QuanoRen.Core.FileImport;
using QuanoRen.JigWorkshop.GLB;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class EditingImportTests
    {
        [Fact]
        public void PickedFileIsCheckedForItsKindAndSize()
        {
            string path = Path.Combine(Path.GetTempPath(), "edit-import-test.png");
            File.WriteAllBytes(path, new byte[2 * 1024 * 1024]);
            var options = new FileImportOptions { FileTypes = new[] { FileType.IMAGE }, ImageMaxSize = 1 };
            FileImportResult tooLarge = null, wrongKind = null;

            FileImporter.PendingPicks.Enqueue(path);
            FileImporter.PickSingleFile(r => tooLarge = r, options);
            FileImporter.PendingPicks.Enqueue("model.glb");
            FileImporter.PickSingleFile(r => wrongKind = r, options);

            Assert.False(tooLarge.IsSuccess);
            Assert.Equal(FileType.IMAGE, tooLarge.FileType);
            Assert.Equal(FileImportErrorType.UNSUPPORTED_TYPE, wrongKind.Error.ErrorType);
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

        static void RunToEnd(IEnumerator routine)
        {
            while (routine.MoveNext()) Thread.Sleep(1);
        }

        [Fact]
        public void GlbBecomesMirroredObjectsWithMeshAndMaterial()
        {
            TestPlayer.Fresh();
            GLBImportResult result = null, broken = null;
            RunToEnd(GLBModelLoaderUtils.LoadGLB(TriangleGlb(), r => result = r));
            RunToEnd(GLBModelLoaderUtils.LoadGLB(new byte[] { 1, 2, 3 }, r => broken = r));

            Assert.True(result.Success, result.Error);
            Assert.Equal(1, result.TriangleCount);
            Transform node = result.ImportedObject.transform.GetChild(0);
            Assert.Equal("Tri", node.name);
            Assert.Equal(new Vector3(-1f, 0f, 0f), node.localPosition);
            UnityEngine.Mesh mesh = node.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.vertices[1]);
            Assert.Equal(new[] { 0, 2, 1 }, mesh.triangles);
            UnityEngine.Material material = node.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(Color.red, material.color);
            Assert.Equal(0.5f, material.GetFloat("_Glossiness"), 3);
            Assert.NotNull(result.ImportedObject.GetComponent<GltfImportHandle>().Import);
            Assert.False(broken.Success);
            Assert.Equal(GLBModelLoaderUtils.InvalidFileMessage, broken.UserFacingError);
        }
        [Fact]
        public void ObjGroupsBecomeChildrenWithFannedFacesPerMaterial()
        {
            TestPlayer.Fresh();
            string obj = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\ng Panel\nusemtl Blue\nf 1 2 3 4\ng Tip\nusemtl Red\nf -4 -3 -2\n";
            GameObject imported = null;
            RunToEnd(QuanoRen.JigWorkshop.ObjImporter.ImportInBackground(obj, "newmtl Blue\nKd 0 0 1\n", null, r => imported = r, false, false, true));

            Transform panel = imported.transform.GetChild(0);
            Assert.Equal("Panel", panel.name);
            UnityEngine.Mesh mesh = panel.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.triangles);
            Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.vertices[1]);
            Assert.Equal(Color.blue, panel.GetComponent<MeshRenderer>().sharedMaterial.color);
            Assert.Equal("Tip", imported.transform.GetChild(1).name);
            Assert.Equal(3, imported.transform.GetChild(1).GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }

        // A free team imports the formats AccountManager allows it (.glb, .obj, as its label says); a paid team also a .stl.
        [Fact]
        public void AFreeTeamsImportRefusesAStlThatAPaidTeamsTakes()
        {
            const string SignIn = "MainCanvasController/SignupPanelController/";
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
