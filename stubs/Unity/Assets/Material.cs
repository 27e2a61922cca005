// Stand-in for Unity's Material: the property values of its shader (colours, textures with their offset and
// scale, floats, vectors) and its enabled keywords, read back as they are set. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Vector4> m_TextureScaleOffsets = new Dictionary<string, Vector4>();
        readonly List<string> m_Keywords = new List<string>();

        public Material() : this(Shader.Find("Standard")) { }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        // Takes every property value and keyword of another material (the shader stays).
        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var p in source.m_Colors) m_Colors[p.Key] = p.Value;
            foreach (var p in source.m_Textures) m_Textures[p.Key] = p.Value;
            foreach (var p in source.m_Floats) m_Floats[p.Key] = p.Value;
            foreach (var p in source.m_Vectors) m_Vectors[p.Key] = p.Value;
            foreach (var p in source.m_TextureScaleOffsets) m_TextureScaleOffsets[p.Key] = p.Value;
            m_Keywords.Clear();
            m_Keywords.AddRange(source.m_Keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public bool HasProperty(string name) =>
            (shader != null && shader.FindPropertyIndex(name) >= 0) || m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name) ||
            m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name);

        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetColor(string name, Color value) { m_Colors[name] = value; }
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public void SetVector(string name, Vector4 value) { m_Vectors[name] = value; }

        // Whether the shader declares a property of that kind (or one was set on this material).
        bool Declares(string name, params Rendering.ShaderPropertyType[] types)
        {
            int index = shader != null ? shader.FindPropertyIndex(name) : -1;
            return index >= 0 && types.Contains(shader.GetPropertyType(index));
        }

        public bool HasFloat(string name) => m_Floats.ContainsKey(name) || Declares(name, Rendering.ShaderPropertyType.Float, Rendering.ShaderPropertyType.Range);
        public bool HasInt(string name) => HasFloat(name) || Declares(name, Rendering.ShaderPropertyType.Int);
        public bool HasColor(string name) => m_Colors.ContainsKey(name) || Declares(name, Rendering.ShaderPropertyType.Color);
        public bool HasVector(string name) => m_Vectors.ContainsKey(name) || Declares(name, Rendering.ShaderPropertyType.Vector, Rendering.ShaderPropertyType.Color);
        public bool HasTexture(string name) => m_Textures.ContainsKey(name) || Declares(name, Rendering.ShaderPropertyType.Texture);

        // A texture property's tiling (x, y) and offset (z, w).
        Vector4 ScaleOffset(string name) => m_TextureScaleOffsets.TryGetValue(name, out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 GetTextureOffset(string name) { Vector4 v = ScaleOffset(name); return new Vector2(v.z, v.w); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 v = ScaleOffset(name); m_TextureScaleOffsets[name] = new Vector4(v.x, v.y, value.x, value.y); }
        public Vector2 GetTextureScale(string name) { Vector4 v = ScaleOffset(name); return new Vector2(v.x, v.y); }
        public void SetTextureScale(string name, Vector2 value) { Vector4 v = ScaleOffset(name); m_TextureScaleOffsets[name] = new Vector4(value.x, value.y, v.z, v.w); }

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set { m_Keywords.Clear(); if (value != null) m_Keywords.AddRange(value.Distinct()); }
        }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetKeyword(in Rendering.LocalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
        public void EnableKeyword(in Rendering.LocalKeyword keyword) => EnableKeyword(keyword.name);
        public void DisableKeyword(in Rendering.LocalKeyword keyword) => DisableKeyword(keyword.name);
        public bool IsKeywordEnabled(in Rendering.LocalKeyword keyword) => IsKeywordEnabled(keyword.name);

        internal override Object CloneAsset() => new Material(this);
    }
}
