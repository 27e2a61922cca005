// Stand-in for Unity's Camera, Light and Renderer components: the values the project sets and reads back, the
// camera's projection between screen and world (perspective or orthographic) and a renderer's world bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Camera : Behaviour
    {
        float? m_Aspect;

        public static Camera main => System.Array.Find(FindObjectsOfType<Camera>(), c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = null;
        public void ResetProjectionMatrix() { }

        // No geometry is drawn: rendering into the target texture only clears it to the background colour, as the
        // camera's clear flags say.
        public void Render()
        {
            if (targetTexture == null || (clearFlags != CameraClearFlags.SolidColor && clearFlags != CameraClearFlags.Skybox)) return;
            System.Array.Fill(targetTexture.Texels, backgroundColor);
        }

        // Half sizes of the view at distance 1 (perspective) or of the view volume (orthographic).
        Vector2 HalfExtent()
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        Vector2 ScreenToViewport(Vector3 p) => new Vector2(p.x / Mathf.Max(1, pixelWidth) * 2f - 1f, p.y / Mathf.Max(1, pixelHeight) * 2f - 1f);

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector2 v = ScreenToViewport(position), h = HalfExtent();
            Quaternion rot = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + rot * new Vector3(v.x * h.x, v.y * h.y, 0f), rot * Vector3.forward);
            return new Ray(transform.position, rot * new Vector3(v.x * h.x, v.y * h.y, 1f));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector2 v = ScreenToViewport(position), h = HalfExtent();
            float z = position.z;
            Vector3 local = orthographic ? new Vector3(v.x * h.x, v.y * h.y, z) : new Vector3(v.x * h.x * z, v.y * h.y * z, z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 h = HalfExtent();
            float depthScale = orthographic || Mathf.Abs(local.z) < 1E-06f ? 1f : local.z;
            float vx = local.x / (h.x * depthScale), vy = local.y / (h.y * depthScale);
            return new Vector3((vx + 1f) * 0.5f * pixelWidth, (vy + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 s = WorldToScreenPoint(position);
            return new Vector3(s.x / Mathf.Max(1, pixelWidth), s.y / Mathf.Max(1, pixelHeight), s.z);
        }
    }

    public enum LightType { Spot, Directional, Point, Area }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Directional;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public class Renderer : Component
    {
        Material[] m_SharedMaterials = new Material[0];
        bool m_Instanced;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set { m_SharedMaterials = new[] { value }; m_Instanced = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; m_Instanced = false; }
        }

        // As in Unity, the first use of material(s) gives this renderer its own copies of the shared materials.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { m_SharedMaterials = new[] { value }; m_Instanced = true; }
        }

        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; m_Instanced = true; }
        }

        void Instance()
        {
            if (m_Instanced) return;
            if (m_SharedMaterials.Length == 0) m_SharedMaterials = new[] { new Material() };
            for (int i = 0; i < m_SharedMaterials.Length; i++)
                if (m_SharedMaterials[i] != null) m_SharedMaterials[i] = new Material(m_SharedMaterials[i]);
            m_Instanced = true;
        }

        protected virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // The world-space box around the mesh this renderer draws.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Bounds3D.ToWorld(mesh.bounds, transform);
            }
        }

        public Bounds localBounds => RenderedMesh?.bounds ?? default;
    }

    internal static class Bounds3D
    {
        // The world axis-aligned box around a local box's eight corners.
        internal static Bounds ToWorld(Bounds local, Transform t)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }
    }
}
