using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace QuanoRen.JigWorkshop
{
    // Reads a Wavefront .obj into an inactive GameObject with one child a group ("g"/"o"), each with a mesh of one
    // sub-mesh and material a "usemtl" run. Faces of more than three corners are fanned into triangles; negative
    // indices count back from the end. Colours (Kd, d) and diffuse textures (map_Kd, from the textures given by
    // file name) come from the .mtl text when one is given. Flipping mirrors x, turning the right-handed file
    // into Unity's left-handed space. The text is parsed off the main thread; the objects are made on it.
    public static class ObjImporter
    {
        class Group
        {
            public string Name;
            public readonly List<(string material, List<int[]> corners)> Runs = new List<(string, List<int[]>)>();
        }

        class ObjData
        {
            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<Group> Groups = new List<Group>();
        }

        public static IEnumerator ImportInBackground(string objText, string mtlText, Dictionary<string, Texture2D> textures, Action<GameObject> onComplete,
            bool recalculateNormals, bool singleObject, bool flip)
        {
            Task<ObjData> parse = Task.Run(() => Parse(objText ?? "", singleObject));
            while (!parse.IsCompleted)
                yield return null;

            if (parse.IsFaulted)
            {
                Debug.LogError($"[ObjImporter] {parse.Exception?.GetBaseException().Message}");
                onComplete?.Invoke(null);
                yield break;
            }

            onComplete?.Invoke(Build(parse.Result, ParseMaterials(mtlText, textures), recalculateNormals, flip));
        }

        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        static ObjData Parse(string text, bool singleObject)
        {
            var data = new ObjData();
            Group group = null;
            string material = "";

            List<int[]> Run()
            {
                if (group == null)
                {
                    group = new Group { Name = "default" };
                    data.Groups.Add(group);
                }
                if (group.Runs.Count == 0 || group.Runs[group.Runs.Count - 1].material != material)
                    group.Runs.Add((material, new List<int[]>()));
                return group.Runs[group.Runs.Count - 1].corners;
            }

            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v":
                        data.Positions.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                        break;
                    case "vn":
                        data.Normals.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                        break;
                    case "vt":
                        data.Uvs.Add(new Vector2(F(parts[1]), parts.Length > 2 ? F(parts[2]) : 0f));
                        break;
                    case "g":
                    case "o":
                        if (singleObject) break;
                        string name = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "default";
                        group = data.Groups.Find(g => g.Name == name);
                        if (group == null)
                        {
                            group = new Group { Name = name };
                            data.Groups.Add(group);
                        }
                        break;
                    case "usemtl":
                        material = parts.Length > 1 ? parts[1] : "";
                        break;
                    case "f":
                        var face = new List<int[]>();
                        for (int i = 1; i < parts.Length; i++)
                        {
                            string[] ids = parts[i].Split('/');
                            face.Add(new[]
                            {
                                Index(ids[0], data.Positions.Count),
                                ids.Length > 1 && ids[1].Length > 0 ? Index(ids[1], data.Uvs.Count) : -1,
                                ids.Length > 2 && ids[2].Length > 0 ? Index(ids[2], data.Normals.Count) : -1,
                            });
                        }
                        List<int[]> corners = Run();
                        for (int i = 1; i + 1 < face.Count; i++)
                        {
                            corners.Add(face[0]);
                            corners.Add(face[i]);
                            corners.Add(face[i + 1]);
                        }
                        break;
                }
            }
            return data;
        }

        // OBJ indices start at 1; negative ones count back from the last element read.
        static int Index(string id, int count)
        {
            int i = int.Parse(id, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }

        static Dictionary<string, Material> ParseMaterials(string mtlText, Dictionary<string, Texture2D> textures)
        {
            var materials = new Dictionary<string, Material>();
            if (string.IsNullOrEmpty(mtlText)) return materials;
            Material current = null;
            foreach (string rawLine in mtlText.Split('\n'))
            {
                string[] parts = rawLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                switch (parts[0])
                {
                    case "newmtl":
                        current = new Material(Shader.Find("Standard")) { name = parts[1] };
                        materials[parts[1]] = current;
                        break;
                    case "Kd" when current != null && parts.Length > 3:
                        current.color = new Color(F(parts[1]), F(parts[2]), F(parts[3]), current.color.a);
                        break;
                    case "d" when current != null:
                        Color c = current.color;
                        current.color = new Color(c.r, c.g, c.b, F(parts[1]));
                        break;
                    case "map_Kd" when current != null && textures != null:
                        string file = System.IO.Path.GetFileName(parts[parts.Length - 1]);
                        if (textures.TryGetValue(file, out Texture2D texture)) current.mainTexture = texture;
                        break;
                }
            }
            return materials;
        }

        static GameObject Build(ObjData data, Dictionary<string, Material> materials, bool recalculateNormals, bool flip)
        {
            var root = new GameObject("OBJ");
            root.SetActive(false);
            float mirror = flip ? -1f : 1f;

            foreach (Group group in data.Groups)
            {
                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var subMeshes = new List<int[]>();
                var groupMaterials = new List<Material>();
                var corners = new Dictionary<(int, int, int), int>();
                bool hasNormals = true;

                foreach (var (materialName, runCorners) in group.Runs)
                {
                    var indices = new int[runCorners.Count];
                    for (int i = 0; i < runCorners.Count; i++)
                    {
                        int[] c = runCorners[i];
                        var key = (c[0], c[1], c[2]);
                        if (!corners.TryGetValue(key, out int index))
                        {
                            index = vertices.Count;
                            corners[key] = index;
                            Vector3 p = data.Positions[c[0]];
                            vertices.Add(new Vector3(p.x * mirror, p.y, p.z));
                            uvs.Add(c[1] >= 0 ? data.Uvs[c[1]] : Vector2.zero);
                            if (c[2] >= 0)
                            {
                                Vector3 n = data.Normals[c[2]];
                                normals.Add(new Vector3(n.x * mirror, n.y, n.z));
                            }
                            else
                            {
                                normals.Add(Vector3.zero);
                                hasNormals = false;
                            }
                        }
                        indices[i] = index;
                    }
                    // A mirror turns the winding around.
                    if (flip)
                        for (int i = 0; i + 2 < indices.Length; i += 3)
                            (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
                    subMeshes.Add(indices);
                    if (!materials.TryGetValue(materialName, out Material material))
                    {
                        material = new Material(Shader.Find("Standard")) { name = string.IsNullOrEmpty(materialName) ? "Default" : materialName };
                        materials[materialName] = material;
                    }
                    groupMaterials.Add(material);
                }

                if (vertices.Count == 0) continue;

                var mesh = new Mesh { name = group.Name };
                if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.subMeshCount = subMeshes.Count;
                for (int i = 0; i < subMeshes.Count; i++) mesh.SetTriangles(subMeshes[i], i);
                if (recalculateNormals || !hasNormals) mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var child = new GameObject(group.Name);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = groupMaterials.ToArray();
            }
            return root;
        }
    }
}
