// Stand-in for Unity's meshes and the components that hold and draw them: a mesh keeps its vertices, normals,
// uvs and triangles (one list a sub-mesh) and computes its bounds and normals; a line keeps its points; a render
// texture keeps its size. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    namespace Rendering
    {
        public enum IndexFormat { UInt16, UInt32 }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }

        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }

        // All sub-meshes' triangles, one after another.
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set { m_SubMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (value >= 1 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(m_Normals); }
        public void GetUVs(int channel, List<Vector2> result) { result.Clear(); if (channel == 0) result.AddRange(m_Uv); }

        public void SetTriangles(int[] inTriangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); m_SubMeshes[submesh] = (int[])inTriangles.Clone(); }
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex's normal: the normalised sum of its triangles' face normals.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sums[tris[i]] += n; sums[tris[i + 1]] += n; sums[tris[i + 2]] += n;
                }
            m_Normals = sums.Select(s => s.normalized).ToArray();
        }

        public void RecalculateTangents() { }
        public void Optimize() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        // As in Unity, the first use of mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) m_Mesh = new Mesh();
                else if (!m_Owned) m_Mesh = Copy(m_Mesh);
                m_Owned = true;
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }

        bool m_Owned;

        static Mesh Copy(Mesh source)
        {
            var copy = new Mesh { name = source.name + " Instance", vertices = source.vertices, normals = source.normals, uv = source.uv, colors = source.colors };
            copy.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++) copy.SetTriangles(source.GetTriangles(i), i);
            copy.bounds = source.bounds;
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        protected override Mesh RenderedMesh => sharedMesh;

        // The blend shapes' weights (0..100) by index, read back as set; shapes never set weigh 0.
        readonly List<float> m_BlendShapeWeights = new List<float>();

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }

        public void BakeMesh(Mesh result)
        {
            result.Clear();
            if (sharedMesh == null) return;
            result.vertices = sharedMesh.vertices;
            result.normals = sharedMesh.normals;
            result.uv = sharedMesh.uv;
            result.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) result.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class LineRenderer : Renderer
    {
        // As Unity's, a new line has two points: the origin and one unit along z.
        readonly List<Vector3> m_Positions = new List<Vector3> { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
                if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value);
            }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { m_Positions.Clear(); m_Positions.AddRange(positions); }
        public int GetPositions(Vector3[] positions) { m_Positions.CopyTo(0, positions, 0, Math.Min(positions.Length, m_Positions.Count)); return m_Positions.Count; }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    internal static class Primitives
    {
        // A unit cube's 24 vertices (4 a face) and 12 triangles; the other primitives use the same box of size 1
        // (for bounds and ray hits), except Plane (10 x 10 units, flat) and Quad (1 x 1, flat).
        internal static Mesh Create(PrimitiveType type)
        {
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f) : type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = verts.Count;
                foreach (var (a, b) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
                    verts.Add(Vector3.Scale((n + u * a + v * b) * 0.5f, size));
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = type.ToString(), vertices = verts.ToArray() };
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14, DefaultHDR = 9 }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
        public bool IsCreated() => m_Created;
        public bool Create() => m_Created = true;
        public void Release() => m_Created = false;

        bool m_Created;

        public static RenderTexture GetTemporary(int width, int height, int depth = 0) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public static class Graphics
    {
        // Copies the source's texels into the destination (nearest texel where sizes differ); a material's shader
        // is not run.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Texture target = dest != null ? dest : RenderTexture.active;
            if (source == null || target == null || source.width <= 0 || source.height <= 0) return;
            var texels = target.Texels;
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    texels[y * target.width + x] = source.TexelOrClear(x * source.width / target.width, y * source.height / target.height);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    // Immediate-mode drawing: only clearing the active render texture does anything here.
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) System.Array.Fill(RenderTexture.active.Texels, backgroundColor);
        }
    }

    // Editor scene-view drawing: nothing is drawn in the player.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
