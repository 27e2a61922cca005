// Replacement for the Draco native decoder's entry point: it reads a Draco buffer's header (the "DRACO" magic,
// version, geometry kind and encoding method), and Decode hands the buffer to Draco's own decoder (draco_decoder,
// Debian's draco package) and reads the mesh it writes (a Wavefront .obj): positions, normals and texture
// coordinates, one vertex for each distinct corner.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Draco
{
    public enum DracoGeometryType { PointCloud = 0, TriangularMesh = 1 }

    public enum DracoEncodingMethod { Sequential = 0, Edgebreaker = 1 }

    public class DracoHeader
    {
        public int MajorVersion;
        public int MinorVersion;
        public DracoGeometryType GeometryType;
        public DracoEncodingMethod Method;
    }

    public class DracoMeshData
    {
        public float[] Positions;
        public float[] Normals;
        public float[] Uvs;
        public int[] Indices;
    }

    public static class DracoDecoder
    {
        // The header of a Draco buffer, or null when the bytes are not one.
        public static DracoHeader ReadHeader(byte[] data, int offset = 0)
        {
            if (data == null || data.Length < offset + 10 || Encoding.ASCII.GetString(data, offset, 5) != "DRACO")
                return null;
            return new DracoHeader
            {
                MajorVersion = data[offset + 5],
                MinorVersion = data[offset + 6],
                GeometryType = (DracoGeometryType)data[offset + 7],
                Method = (DracoEncodingMethod)data[offset + 8],
            };
        }

        // Decodes a Draco mesh through draco_decoder; with no mesh the error says why.
        public static DracoMeshData Decode(byte[] data, int offset, out string error)
        {
            DracoHeader header = ReadHeader(data, offset);
            if (header == null || header.GeometryType != DracoGeometryType.TriangularMesh)
            {
                error = header == null ? "Not a Draco buffer." : "A Draco point cloud is no mesh.";
                return null;
            }

            string folder = Path.Combine(Path.GetTempPath(), "draco-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string input = Path.Combine(folder, "in.drc"), output = Path.Combine(folder, "out.obj");
                File.WriteAllBytes(input, data.Skip(offset).ToArray());
                var start = new ProcessStartInfo("draco_decoder") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (string arg in new[] { "-i", input, "-o", output }) start.ArgumentList.Add(arg);
                using (Process decoder = Process.Start(start))
                {
                    string said = decoder.StandardOutput.ReadToEnd() + decoder.StandardError.ReadToEnd();
                    decoder.WaitForExit();
                    if (decoder.ExitCode != 0 || !File.Exists(output))
                    {
                        error = "draco_decoder: " + said.Trim();
                        return null;
                    }
                }
                error = null;
                return ReadObj(File.ReadAllLines(output));
            }
            catch (System.ComponentModel.Win32Exception)
            {
                error = "draco_decoder is not installed (Debian's draco package).";
                return null;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // The decoder's .obj: a vertex for each distinct v/vt/vn corner of the triangles.
        static DracoMeshData ReadObj(string[] lines)
        {
            var values = new Dictionary<string, List<float[]>> { ["v"] = new(), ["vn"] = new(), ["vt"] = new() };
            var corners = new List<string>();
            foreach (string[] p in lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length > 0))
            {
                if (values.TryGetValue(p[0], out var list)) list.Add(p.Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray());
                else if (p[0] == "f") corners.AddRange(p.Skip(1));
            }
            var distinct = corners.Distinct().ToList();
            var vertexOf = distinct.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);
            float[] Attribute(string kind, int k, int size)
            {
                if (values[kind].Count == 0) return null;
                return distinct.SelectMany(c => values[kind][int.Parse(c.Split('/')[k], CultureInfo.InvariantCulture) - 1].Take(size)).ToArray();
            }
            return new DracoMeshData
            {
                Positions = Attribute("v", 0, 3),
                Uvs = Attribute("vt", 1, 2),
                Normals = Attribute("vn", 2, 3),
                Indices = corners.Select(c => vertexOf[c]).ToArray(),
            };
        }
    }
}
