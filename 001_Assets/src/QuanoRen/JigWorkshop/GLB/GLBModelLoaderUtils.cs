using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;
using GltfMaterial = SharpGLTF.Schema2.Material;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;

namespace QuanoRen.JigWorkshop.GLB
{
    // Reads a binary glTF (.glb) into a tree of GameObjects: one object a node of the default scene, with its
    // local transform, and a MeshFilter/MeshRenderer for a node with a mesh (one sub-mesh and material a triangle
    // primitive). glTF's right-handed space becomes Unity's left-handed one by mirroring x. The file is parsed off
    // the main thread; the objects are made on it.
    public static class GLBModelLoaderUtils
    {
        public const string InvalidFileMessage = "This 3D model could not be read.\nPlease check that it is a valid .glb file and try again.";

        public static IEnumerator LoadGLB(byte[] bytes, Action<GLBImportResult> onComplete)
        {
            if (bytes == null || bytes.Length == 0)
            {
                onComplete?.Invoke(Failed("The GLB file is empty."));
                yield break;
            }

            Task<ModelRoot> parse = Task.Run(() => ModelRoot.ParseGLB(new ArraySegment<byte>(bytes), new ReadSettings()));
            while (!parse.IsCompleted)
                yield return null;

            if (parse.IsFaulted || parse.Result == null)
            {
                onComplete?.Invoke(Failed(parse.Exception?.GetBaseException().Message ?? "The GLB file could not be parsed."));
                yield break;
            }

            GLBImportResult result;
            try
            {
                result = Build(parse.Result);
            }
            catch (Exception e)
            {
                result = Failed(e.Message);
            }
            onComplete?.Invoke(result);
        }

        static GLBImportResult Failed(string error) => new GLBImportResult { Success = false, Error = error, UserFacingError = InvalidFileMessage };

        static GLBImportResult Build(ModelRoot model)
        {
            var builder = new Builder();
            var root = new GameObject("GLB");
            root.SetActive(false);

            Scene scene = model.DefaultScene ?? (model.LogicalScenes.Count > 0 ? model.LogicalScenes[0] : null);
            if (scene != null)
                foreach (Node node in scene.VisualChildren)
                    builder.AddNode(node, root.transform);

            root.AddComponent<GltfImportHandle>().SetImport(new GltfImport(builder.Assets));
            return new GLBImportResult { Success = true, ImportedObject = root, TriangleCount = builder.TriangleCount };
        }

        class Builder
        {
            public readonly List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();
            public int TriangleCount;

            readonly Dictionary<GltfMesh, (Mesh mesh, Material[] materials, int triangles)> _meshes = new Dictionary<GltfMesh, (Mesh, Material[], int)>();
            readonly Dictionary<GltfMaterial, Material> _materials = new Dictionary<GltfMaterial, Material>();
            Material _defaultMaterial;

            public void AddNode(Node node, Transform parent)
            {
                var go = new GameObject(string.IsNullOrEmpty(node.Name) ? $"Node{node.LogicalIndex}" : node.Name);
                go.transform.SetParent(parent, false);

                var local = node.LocalTransform;
                System.Numerics.Vector3 t = local.Translation, s = local.Scale;
                System.Numerics.Quaternion r = local.Rotation;
                go.transform.localPosition = new Vector3(-t.X, t.Y, t.Z);
                go.transform.localRotation = new Quaternion(r.X, -r.Y, -r.Z, r.W);
                go.transform.localScale = new Vector3(s.X, s.Y, s.Z);

                if (node.Mesh != null)
                {
                    var (mesh, materials, triangles) = MeshOf(node.Mesh);
                    if (mesh != null)
                    {
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
                        TriangleCount += triangles;
                    }
                }

                foreach (Node child in node.VisualChildren)
                    AddNode(child, go.transform);
            }

            (Mesh, Material[], int) MeshOf(GltfMesh gltfMesh)
            {
                if (_meshes.TryGetValue(gltfMesh, out var made)) return made;

                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var subMeshes = new List<int[]>();
                var materials = new List<Material>();
                int triangles = 0;

                foreach (MeshPrimitive primitive in gltfMesh.Primitives)
                {
                    Accessor positions = primitive.GetVertexAccessor("POSITION");
                    if (positions == null) continue;
                    int offset = vertices.Count;

                    foreach (System.Numerics.Vector3 p in positions.AsVector3Array())
                        vertices.Add(new Vector3(-p.X, p.Y, p.Z));

                    Accessor normalAccessor = primitive.GetVertexAccessor("NORMAL");
                    if (normalAccessor != null)
                        foreach (System.Numerics.Vector3 n in normalAccessor.AsVector3Array())
                            normals.Add(new Vector3(-n.X, n.Y, n.Z));
                    else
                        for (int i = 0; i < positions.Count; i++) normals.Add(Vector3.zero);

                    Accessor uvAccessor = primitive.GetVertexAccessor("TEXCOORD_0");
                    if (uvAccessor != null)
                        foreach (System.Numerics.Vector2 uv in uvAccessor.AsVector2Array())
                            uvs.Add(new Vector2(uv.X, 1f - uv.Y));
                    else
                        for (int i = 0; i < positions.Count; i++) uvs.Add(Vector2.zero);

                    // Mirroring x flips the winding: each triangle is taken in reverse.
                    var indices = new List<int>();
                    foreach (var (a, b, c) in primitive.GetTriangleIndices())
                    {
                        indices.Add(offset + a);
                        indices.Add(offset + c);
                        indices.Add(offset + b);
                    }
                    if (indices.Count == 0) continue;

                    triangles += indices.Count / 3;
                    subMeshes.Add(indices.ToArray());
                    materials.Add(MaterialOf(primitive.Material));
                }

                Mesh mesh = null;
                if (subMeshes.Count > 0)
                {
                    mesh = new Mesh { name = string.IsNullOrEmpty(gltfMesh.Name) ? $"Mesh{gltfMesh.LogicalIndex}" : gltfMesh.Name };
                    if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.SetVertices(vertices);
                    mesh.SetNormals(normals);
                    mesh.SetUVs(0, uvs);
                    mesh.subMeshCount = subMeshes.Count;
                    for (int i = 0; i < subMeshes.Count; i++) mesh.SetTriangles(subMeshes[i], i);
                    if (normals.TrueForAll(n => n == Vector3.zero)) mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    Assets.Add(mesh);
                }

                made = (mesh, materials.ToArray(), triangles);
                _meshes[gltfMesh] = made;
                return made;
            }

            Material MaterialOf(GltfMaterial gltfMaterial)
            {
                if (gltfMaterial == null)
                {
                    if (_defaultMaterial == null)
                    {
                        _defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default" };
                        Assets.Add(_defaultMaterial);
                    }
                    return _defaultMaterial;
                }
                if (_materials.TryGetValue(gltfMaterial, out Material made)) return made;

                var material = new Material(Shader.Find("Standard")) { name = gltfMaterial.Name ?? $"Material{gltfMaterial.LogicalIndex}" };
                MaterialChannel? baseColor = gltfMaterial.FindChannel("BaseColor");
                if (baseColor.HasValue)
                {
                    System.Numerics.Vector4 c = baseColor.Value.Color;
                    material.color = new Color(c.X, c.Y, c.Z, c.W);
                    Texture2D texture = TextureOf(baseColor.Value.Texture);
                    if (texture != null) material.mainTexture = texture;
                }
                MaterialChannel? metallicRoughness = gltfMaterial.FindChannel("MetallicRoughness");
                if (metallicRoughness.HasValue)
                {
                    material.SetFloat("_Metallic", metallicRoughness.Value.GetFactor("MetallicFactor"));
                    material.SetFloat("_Glossiness", 1f - metallicRoughness.Value.GetFactor("RoughnessFactor"));
                }
                Assets.Add(material);
                _materials[gltfMaterial] = material;
                return material;
            }

            Texture2D TextureOf(SharpGLTF.Schema2.Texture gltfTexture)
            {
                var image = gltfTexture?.PrimaryImage?.Content;
                if (image == null || image.Value.IsEmpty) return null;
                var texture = new Texture2D(2, 2) { name = gltfTexture.PrimaryImage.Name ?? "" };
                if (!texture.LoadImage(image.Value.Content.ToArray()))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                Assets.Add(texture);
                return texture;
            }
        }
    }
}
