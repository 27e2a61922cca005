// Stand-in for Unity's physics queries: colliders of boxes and meshes, rays cast against them (the nearest hit
// wins; a box is hit on its world bounds, a mesh on its triangles), planes and layer masks.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers, then the project's layer table (its TagManager): 8 is JigElement, the layer index
        // GameManager's scene value gives the elements and SaveModelPopup names.
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "JigElement" };
        static readonly List<string> s_Added = new List<string>();

        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // The named layers keep their numbers; any other name gets the next free user layer.
        public static int NameToLayer(string layerName)
        {
            int i = System.Array.IndexOf(s_Names, layerName);
            if (i >= 0 && layerName != "") return i;
            if (string.IsNullOrEmpty(layerName)) return -1;
            if (!s_Added.Contains(layerName)) s_Added.Add(layerName);
            return s_Names.Length + s_Added.IndexOf(layerName);
        }

        public static string LayerToName(int layer) =>
            layer >= 0 && layer < s_Names.Length ? s_Names[layer] : layer >= s_Names.Length && layer - s_Names.Length < s_Added.Count ? s_Added[layer - s_Names.Length] : "";

        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (m, n) => NameToLayer(n) >= 0 ? m | (1 << NameToLayer(n)) : m);
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!RaycastLocal(ray, out hitInfo) || hitInfo.distance > maxDistance) return false;
            return true;
        }

        internal virtual bool RaycastLocal(Ray ray, out RaycastHit hit)
        {
            hit = default;
            Bounds b = bounds;
            if (!b.IntersectRay(ray, out float d)) return false;
            Vector3 p = ray.GetPoint(d);
            hit = new RaycastHit { collider = this, distance = d, point = p, normal = BoxNormal(b, p), triangleIndex = -1 };
            return true;
        }

        // The outward normal of the box face the point lies on.
        static Vector3 BoxNormal(Bounds b, Vector3 p)
        {
            Vector3 local = p - b.center, e = b.extents;
            float bx = e.x > 0 ? Mathf.Abs(local.x) / e.x : 0, by = e.y > 0 ? Mathf.Abs(local.y) / e.y : 0, bz = e.z > 0 ? Mathf.Abs(local.z) / e.z : 0;
            if (bx >= by && bx >= bz) return new Vector3(Mathf.Sign(local.x), 0, 0);
            if (by >= bz) return new Vector3(0, Mathf.Sign(local.y), 0);
            return new Vector3(0, 0, Mathf.Sign(local.z));
        }
    }

    public class BoxCollider : Collider
    {
        bool m_SizeSet;
        Vector3 m_Size = Vector3.one;
        Vector3 m_Center;

        // Like Unity, a new box collider fits the mesh of its object's renderer when it has one.
        public Vector3 center { get => m_SizeSet ? m_Center : MeshBounds()?.center ?? m_Center; set { m_Center = value; FixSize(); } }
        public Vector3 size { get => m_SizeSet ? m_Size : MeshBounds()?.size ?? m_Size; set { FixSize(); m_Size = value; } }

        void FixSize()
        {
            if (m_SizeSet) return;
            Bounds? mb = MeshBounds();
            if (mb.HasValue) { m_Center = mb.Value.center; m_Size = mb.Value.size; }
            m_SizeSet = true;
        }

        Bounds? MeshBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }

        public override Bounds bounds => Bounds3D.ToWorld(new Bounds(center, size), transform);
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool m_MeshSet;

        // Like Unity, a new mesh collider takes the mesh of its object's mesh filter.
        public Mesh sharedMesh { get => m_MeshSet ? m_Mesh : GetComponent<MeshFilter>()?.sharedMesh; set { m_Mesh = value; m_MeshSet = true; } }
        public bool convex { get; set; }

        public override Bounds bounds => sharedMesh != null ? Bounds3D.ToWorld(sharedMesh.bounds, transform) : base.bounds;

        // The nearest triangle the ray crosses (Moller-Trumbore in world space), with its index and face normal.
        internal override bool RaycastLocal(Ray ray, out RaycastHit hit)
        {
            hit = default;
            Mesh mesh = sharedMesh;
            if (mesh == null || convex) return base.RaycastLocal(ray, out hit);
            if (!bounds.IntersectRay(ray)) return false;
            Vector3[] v = mesh.vertices;
            int[] tris = mesh.triangles;
            float best = float.MaxValue;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = transform.TransformPoint(v[tris[i]]), b = transform.TransformPoint(v[tris[i + 1]]), c = transform.TransformPoint(v[tris[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1E-09f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t < 0f || t >= best) continue;
                best = t;
                hit = new RaycastHit { collider = this, distance = t, point = ray.GetPoint(t), normal = Vector3.Cross(e1, e2).normalized, triangleIndex = i / 3 };
            }
            return best < float.MaxValue;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, Mathf.Infinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, float maxDistance) => Raycast(ray, out _, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);

        // The nearest hit of every enabled collider on an active object whose layer is in the mask.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        // Every hit, nearest first.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(ray, out RaycastHit h, maxDistance))
                    hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { m_Normal = inNormal.normalized; m_Distance = d; }

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }

        public void SetNormalAndPosition(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(m_Normal, point) + m_Distance;
        public bool GetSide(Vector3 point) => GetDistanceToPoint(point) > 0f;
        public Vector3 ClosestPointOnPlane(Vector3 point) => point - m_Normal * GetDistanceToPoint(point);

        // As in Unity: false when the ray is parallel or points away, with enter the (negative) distance behind.
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal);
            float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
