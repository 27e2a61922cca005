// Replacement for the Draco native decoder's entry point: it reads a Draco buffer's header (the "DRACO" magic,
// version, geometry kind and encoding method). Decoding the compressed connectivity and attributes (edgebreaker,
// rANS and prediction schemes) is not carried over to this host: Decode reports that and gives no mesh.
using System;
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

        // Decodes a Draco mesh; on this host only the header is read, so the error says why no mesh is given.
        public static DracoMeshData Decode(byte[] data, int offset, out string error)
        {
            DracoHeader header = ReadHeader(data, offset);
            error = header == null
                ? "Not a Draco buffer."
                : $"Draco {header.MajorVersion}.{header.MinorVersion} {header.Method} meshes cannot be decoded on this host.";
            return null;
        }
    }
}
