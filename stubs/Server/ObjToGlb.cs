// Stand-in for the asset pipeline's conversion of an uploaded Wavefront .obj to its glTF binary (.glb) output: each
// group or object (g, o) becomes a node with a mesh, one primitive per material used (usemtl) with its faces fanned
// into triangles (negative indices counting back), corners with the same position, texture and normal indices one
// vertex. Materials are named as used, plain grey (no .mtl is uploaded); normals, texture coordinates and smoothing
// are the real converter's work and are not made here.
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
            int texcoords = 0, normals = 0;
            var groups = new List<(string name, List<(string material, List<(int v, int vt, int vn)> corners)> parts)>();
            string material = "Default";
            List<(int v, int vt, int vn)> Corners()
            {
                if (groups.Count == 0) groups.Add(("Object", new List<(string, List<(int, int, int)>)>()));
                var parts = groups[^1].parts;
                if (parts.Count == 0 || parts[^1].material != material) parts.Add((material, new List<(int, int, int)>()));
                return parts[^1].corners;
            }
            // The k-th index of a corner (v/vt/vn) from 0, counted back when negative; -1 where it has none.
            int Index(string[] corner, int k, int count)
            {
                if (corner.Length <= k || corner[k].Length == 0) return -1;
                int i = int.Parse(corner[k], CultureInfo.InvariantCulture);
                return i < 0 ? count + i : i - 1;
            }
            foreach (string raw in Encoding.UTF8.GetString(obj).Split('\n'))
            {
                string[] p = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    case "v": positions.Add(p.Skip(1).Take(3).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()); break;
                    case "vt": texcoords++; break;
                    case "vn": normals++; break;
                    case "g": case "o": groups.Add((p.Length > 1 ? string.Join(" ", p.Skip(1)) : "Object", new List<(string, List<(int, int, int)>)>())); break;
                    case "usemtl": material = p.Length > 1 ? p[1] : "Default"; break;
                    case "f":
                        var face = p.Skip(1).Select(x => x.Split('/')).Select(c => (Index(c, 0, positions.Count), Index(c, 1, texcoords), Index(c, 2, normals))).ToArray();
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
                    // One vertex for each distinct corner, in order of first use.
                    var distinct = corners.Distinct().ToList();
                    var vertexOf = distinct.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);
                    float[][] vertices = distinct.Select(c => positions[c.v]).ToArray();
                    views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = data.Length, ["byteLength"] = vertices.Length * 12, ["target"] = 34962 });
                    foreach (float[] v in vertices) foreach (float f in v) writer.Write(f);
                    accessors.Add(new JsonObject
                    {
                        ["bufferView"] = views.Count - 1, ["componentType"] = 5126, ["count"] = vertices.Length, ["type"] = "VEC3",
                        ["min"] = new JsonArray(Enumerable.Range(0, 3).Select(k => (JsonNode)vertices.Min(v => v[k])).ToArray()),
                        ["max"] = new JsonArray(Enumerable.Range(0, 3).Select(k => (JsonNode)vertices.Max(v => v[k])).ToArray()),
                    });
                    views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = data.Length, ["byteLength"] = corners.Count * 4, ["target"] = 34963 });
                    foreach (var c in corners) writer.Write((uint)vertexOf[c]);
                    accessors.Add(new JsonObject { ["bufferView"] = views.Count - 1, ["componentType"] = 5125, ["count"] = corners.Count, ["type"] = "SCALAR" });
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
