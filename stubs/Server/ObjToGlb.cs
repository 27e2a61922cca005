// Stand-in for the asset pipeline's conversion of an uploaded Wavefront .obj to its glTF binary (.glb) output: each
// group or object (g, o) becomes a node with a mesh, one primitive per material used (usemtl) with its faces fanned
// into triangles (negative indices counting back). Materials are named as used, plain grey (no .mtl is uploaded);
// normals, texture coordinates and smoothing are the real converter's work and are not made here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace QuanoRen.Server
{
    static class ObjToGlb
    {
        public static byte[] Convert(byte[] obj)
        {
            var positions = new List<float[]>();
            var groups = new List<(string name, List<(string material, List<int> corners)> parts)>();
            string material = "Default";
            List<int> Corners()
            {
                if (groups.Count == 0) groups.Add(("Object", new List<(string, List<int>)>()));
                var parts = groups[^1].parts;
                if (parts.Count == 0 || parts[^1].material != material) parts.Add((material, new List<int>()));
                return parts[^1].corners;
            }
            foreach (string raw in Encoding.UTF8.GetString(obj).Split('\n'))
            {
                string[] p = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    case "v": positions.Add(p.Skip(1).Take(3).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()); break;
                    case "g": case "o": groups.Add((p.Length > 1 ? string.Join(" ", p.Skip(1)) : "Object", new List<(string, List<int>)>())); break;
                    case "usemtl": material = p.Length > 1 ? p[1] : "Default"; break;
                    case "f":
                        int[] face = p.Skip(1).Select(x => int.Parse(x.Split('/')[0], CultureInfo.InvariantCulture)).Select(i => i < 0 ? positions.Count + i : i - 1).ToArray();
                        for (int i = 1; i + 1 < face.Length; i++) Corners().AddRange(new[] { face[0], face[i], face[i + 1] });
                        break;
                }
            }

            var materials = groups.SelectMany(g => g.parts.Select(x => x.material)).Distinct().ToList();
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            var views = new JsonArray();
            var accessors = new JsonArray();
            var meshes = new JsonArray();
            var nodes = new JsonArray();
            foreach (var (name, parts) in groups.Where(g => g.parts.Count > 0))
            {
                var primitives = new JsonArray();
                foreach (var (mat, corners) in parts)
                {
                    // Each corner its own vertex, in face order.
                    float[][] vertices = corners.Select(i => positions[i]).ToArray();
                    views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = data.Length, ["byteLength"] = vertices.Length * 12, ["target"] = 34962 });
                    foreach (float[] v in vertices) foreach (float f in v) writer.Write(f);
                    accessors.Add(new JsonObject
                    {
                        ["bufferView"] = views.Count - 1, ["componentType"] = 5126, ["count"] = vertices.Length, ["type"] = "VEC3",
                        ["min"] = new JsonArray(Enumerable.Range(0, 3).Select(k => (JsonNode)vertices.Min(v => v[k])).ToArray()),
                        ["max"] = new JsonArray(Enumerable.Range(0, 3).Select(k => (JsonNode)vertices.Max(v => v[k])).ToArray()),
                    });
                    views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = data.Length, ["byteLength"] = vertices.Length * 4, ["target"] = 34963 });
                    for (int i = 0; i < vertices.Length; i++) writer.Write((uint)i);
                    accessors.Add(new JsonObject { ["bufferView"] = views.Count - 1, ["componentType"] = 5125, ["count"] = vertices.Length, ["type"] = "SCALAR" });
                    primitives.Add(new JsonObject
                    {
                        ["attributes"] = new JsonObject { ["POSITION"] = accessors.Count - 2 }, ["indices"] = accessors.Count - 1, ["material"] = materials.IndexOf(mat),
                    });
                }
                meshes.Add(new JsonObject { ["name"] = name, ["primitives"] = primitives });
                nodes.Add(new JsonObject { ["name"] = name, ["mesh"] = meshes.Count - 1 });
            }
            byte[] bin = data.ToArray();
            var gltf = new JsonObject
            {
                ["asset"] = new JsonObject { ["version"] = "2.0" },
                ["scene"] = 0,
                ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(Enumerable.Range(0, nodes.Count).Select(i => (JsonNode)i).ToArray()) }),
                ["nodes"] = nodes, ["meshes"] = meshes,
                ["materials"] = new JsonArray(materials.Select(m => (JsonNode)new JsonObject
                {
                    ["name"] = m, ["pbrMetallicRoughness"] = new JsonObject { ["baseColorFactor"] = new JsonArray(0.8, 0.8, 0.8, 1.0) },
                }).ToArray()),
                ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = bin.Length }),
                ["bufferViews"] = views, ["accessors"] = accessors,
            };
            return Glb(Encoding.UTF8.GetBytes(gltf.ToJsonString()), bin);
        }

        // The binary container: header, the JSON chunk padded with spaces, the BIN chunk padded with zeros.
        static byte[] Glb(byte[] json, byte[] bin)
        {
            byte[] Pad(byte[] chunk, byte with) => chunk.Concat(Enumerable.Repeat(with, (4 - chunk.Length % 4) % 4)).ToArray();
            json = Pad(json, (byte)' ');
            bin = Pad(bin, 0);
            var glb = new MemoryStream();
            var writer = new BinaryWriter(glb);
            writer.Write(0x46546C67);   // "glTF"
            writer.Write(2);
            writer.Write(12 + 8 + json.Length + 8 + bin.Length);
            writer.Write(json.Length);
            writer.Write(0x4E4F534A);   // "JSON"
            writer.Write(json);
            writer.Write(bin.Length);
            writer.Write(0x004E4942);   // "BIN"
            writer.Write(bin);
            return glb.ToArray();
        }
    }
}
