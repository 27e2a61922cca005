// Stand-in for the asset pipeline's "mememeta" output: what an uploaded glTF binary (.glb) holds of its nodes
// (name, parent, mesh's material) and materials (name, base colour, metallic, roughness, emission), read from its
// JSON chunk, and each material's preset as its name gives it (a built-in material's "JIG_" name). Textures are the real
// converter's choice and are not made here.
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace QuanoRen.Server
{
    static class MemeMeta
    {
        // The MemeMetaFile JSON for a .glb, or null when the bytes are not one.
        public static byte[] FromGlb(byte[] glb)
        {
            if (glb.Length < 20 || Encoding.ASCII.GetString(glb, 0, 4) != "glTF") return null;
            var gltf = JsonNode.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12))).AsObject();
            var nodes = gltf["nodes"]?.AsArray() ?? new JsonArray();
            var meshes = new JsonArray();
            for (int i = 0; i < nodes.Count; i++)
            {
                int? mesh = (int?)nodes[i]["mesh"];
                var parent = Enumerable.Range(0, nodes.Count).Where(p => nodes[p]["children"]?.AsArray().Any(c => (int)c == i) == true);
                meshes.Add(new JsonObject
                {
                    ["Name"] = (string)nodes[i]["name"] ?? "Node" + i, ["MeshID"] = i.ToString(),
                    ["ParentID"] = parent.Select(p => p.ToString()).FirstOrDefault() ?? "",
                    ["MaterialID"] = mesh is int m ? gltf["meshes"]?[m]?["primitives"]?[0]?["material"]?.ToString() ?? "" : "",
                    ["Type"] = mesh == null ? "EMPTY" : "MESH",
                });
            }
            var materials = new JsonArray((gltf["materials"]?.AsArray() ?? new JsonArray()).Select((mat, i) =>
            {
                var pbr = mat["pbrMetallicRoughness"];
                float F(JsonNode n, int k, float d) => n?[k] is JsonNode v ? (float)v : d;
                var c = pbr?["baseColorFactor"]; var e = mat["emissiveFactor"];
                return (JsonNode)new JsonObject
                {
                    ["MaterialID"] = i.ToString(), ["MaterialName"] = (string)mat["name"] ?? "",
                    ["MaterialPreset"] = Preset((string)mat["name"] ?? "").preset, ["MaterialPresetId"] = Preset((string)mat["name"] ?? "").id,
                    ["Color"] = new JsonObject { ["r"] = F(c, 0, 1), ["g"] = F(c, 1, 1), ["b"] = F(c, 2, 1), ["a"] = F(c, 3, 1) },
                    ["Emission"] = new JsonObject { ["r"] = F(e, 0, 0), ["g"] = F(e, 1, 0), ["b"] = F(e, 2, 0), ["a"] = 1f },
                    ["Metallic"] = (float?)pbr?["metallicFactor"] ?? 1f, ["Roughness"] = (float?)pbr?["roughnessFactor"] ?? 1f,
                };
            }).ToArray());
            var file = new JsonObject { ["Asset3DData"] = new JsonObject { ["Meshes"] = meshes, ["Materials"] = materials, ["Textures"] = new JsonArray() } };
            return Encoding.UTF8.GetBytes(file.ToJsonString());
        }

        // The app's built-in materials by id, as its scene's MaterialManager lists them (AppStart).
        static readonly string[] BuiltIn = { "Blank", "Default", "Wall", "Unlit" };

        // A material's preset (MaterialPresetType: 0 user-defined, 1 Standard, 2 RPT, 3 X-Ray, 4 Unlit, 5 Flow) and the built-in
        // material's id, as the app's metadata rules read a name (MemeMetaUtility.SetMaterialPresetFromName): "JIG", separators,
        // a built-in material's name with "_" for spaces, an optional "_Inst..." suffix; any other name is user-defined (-1).
        static (int preset, int id) Preset(string name)
        {
            var m = Regex.Match(name, @"^JIG[_ ]*(.*?)(_Inst.*)?$", RegexOptions.IgnoreCase);
            int id = m.Success ? Array.FindIndex(BuiltIn, b => string.Equals(b, m.Groups[1].Value.Replace('_', ' ').Trim(), StringComparison.OrdinalIgnoreCase)) : -1;
            if (id < 0) return (0, -1);
            return (BuiltIn[id] switch { "Standard" => 1, "X-Ray" => 3, "Unlit" => 4, "Flow" => 5, _ => 2 }, id);
        }
    }
}
