// Stand-in for Unity's Shader: a name, the declared properties (with the limits of range properties) and the
// local keywords of the few built-in shaders the project names.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        readonly List<(string name, string description, ShaderPropertyType type, Vector2 range)> m_Properties =
            new List<(string, string, ShaderPropertyType, Vector2)>();

        Shader(string name, string[] keywords, params (string, string, ShaderPropertyType, Vector2)[] properties)
        {
            this.name = name;
            m_Properties.AddRange(properties);
            keywordSpace = new LocalKeywordSpace(keywords);
        }

        static readonly (string, string, ShaderPropertyType, Vector2)[] s_StandardProperties =
        {
            ("_Color", "Color", ShaderPropertyType.Color, default), ("_MainTex", "Albedo", ShaderPropertyType.Texture, default),
            ("_Glossiness", "Smoothness", ShaderPropertyType.Range, new Vector2(0f, 1f)),
            ("_Metallic", "Metallic", ShaderPropertyType.Range, new Vector2(0f, 1f)),
            ("_BumpMap", "Normal Map", ShaderPropertyType.Texture, default),
        };

        static readonly string[] s_StandardKeywords =
        {
            "_NORMALMAP", "_METALLICGLOSSMAP", "_OCCLUSIONMAP", "_PARALLAXMAP", "_EMISSION", "_EMISSIONMAP", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON",
        };

        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
                s_Shaders[name] = shader = name.Contains("Unlit")
                    ? new Shader(name, new string[0], s_StandardProperties[0], s_StandardProperties[1])
                    : new Shader(name, s_StandardKeywords, s_StandardProperties);
            return shader;
        }

        public LocalKeywordSpace keywordSpace { get; }

        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].name;
        public string GetPropertyDescription(int propertyIndex) => m_Properties[propertyIndex].description;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => m_Properties.FindIndex(p => p.name == propertyName);
        // None of the stand-in's shaders hides a property or gives it attributes.
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => ShaderPropertyFlags.None;
        public string[] GetPropertyAttributes(int propertyIndex) => new string[0];

        // The (min, max) of a Range property, as Unity gives it.
        public Vector2 GetPropertyRangeLimits(int propertyIndex)
        {
            var property = m_Properties[propertyIndex];
            if (property.type != ShaderPropertyType.Range)
                throw new System.ArgumentException($"Property {property.name} is not a Range property.");
            return property.range;
        }
    }
}

namespace UnityEngine.Rendering
{
    // The local keywords a shader declares.
    public readonly struct LocalKeywordSpace
    {
        readonly string[] m_Names;

        internal LocalKeywordSpace(string[] names) { m_Names = names ?? new string[0]; }

        public string[] keywordNames => (string[])(m_Names ?? new string[0]).Clone();
        public uint keywordCount => (uint)(m_Names?.Length ?? 0);
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(null, name, m_Names != null && m_Names.Contains(name));
    }

    // One shader's keyword, by name; valid when the shader declares it.
    public readonly struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name) : this(shader, name, shader != null && shader.keywordSpace.keywordNames.Contains(name)) { }

        internal LocalKeyword(Shader shader, string name, bool isValid)
        {
            this.name = name;
            this.isValid = isValid;
        }

        public string name { get; }
        public bool isValid { get; }
    }
}
