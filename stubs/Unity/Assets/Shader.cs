// Stand-in for Unity's Shader: a name and the declared properties of the few built-in shaders the project names.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        readonly List<(string name, string description, ShaderPropertyType type)> m_Properties = new List<(string, string, ShaderPropertyType)>();

        Shader(string name, params (string, string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            m_Properties.AddRange(properties);
        }

        static readonly (string, string, ShaderPropertyType)[] s_StandardProperties =
        {
            ("_Color", "Color", ShaderPropertyType.Color), ("_MainTex", "Albedo", ShaderPropertyType.Texture),
            ("_Glossiness", "Smoothness", ShaderPropertyType.Range), ("_Metallic", "Metallic", ShaderPropertyType.Range),
            ("_BumpMap", "Normal Map", ShaderPropertyType.Texture),
        };

        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
                s_Shaders[name] = shader = new Shader(name, name.Contains("Unlit") ? new[] { s_StandardProperties[0], s_StandardProperties[1] } : s_StandardProperties);
            return shader;
        }

        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].name;
        public string GetPropertyDescription(int propertyIndex) => m_Properties[propertyIndex].description;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => m_Properties.FindIndex(p => p.name == propertyName);
    }
}
