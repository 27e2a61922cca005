using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core
{
    // The jig's texture types ("diffuse", "normal", "rma"...) and the shader properties that take them.
    public static class JigTextureType
    {
        private static readonly Dictionary<string, string> JigToShaderMap = new Dictionary<string, string>
        {
            { "diffuse", "_MainTex" },
            { "normal", "_BumpMap" },
            { "rma", "_MetallicGlossMap" },
            { "occlusion", "_OcclusionMap" },
            { "height", "_ParallaxMap" },
            { "emission", "_EmissionMap" }
        };

        private static readonly Dictionary<string, string> MemeMetaToJigMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BaseColor", "diffuse" },
            { "Diffuse", "diffuse" },
            { "Albedo", "diffuse" },
            { "Normal", "normal" },
            { "ORM", "rma" },
            { "RMA", "rma" },
            { "MetallicRoughness", "rma" },
            { "Occlusion", "occlusion" },
            { "Height", "height" },
            { "Emissive", "emission" },
            { "Emission", "emission" }
        };

        public static string JigToShader(string jigTextureType)
        {
            if (jigTextureType == null) return null;
            // A shader property's own name is given back: RenderedElement.RemoveTexture's callers hand it one.
            return JigToShaderMap.TryGetValue(jigTextureType, out var shader) ? shader : JigToShaderMap.ContainsValue(jigTextureType) ? jigTextureType : null;
        }

        // A shader property no type goes to gives null.
        public static string ShaderToJig(string shaderPropertyName)
        {
            return JigToShaderMap.FirstOrDefault(p => p.Value == shaderPropertyName).Key;
        }

        // The pipeline's name for a texture's use; an unknown one gives null.
        public static string FromMemeMetaTextureType(string memeMetaTextureType)
        {
            return memeMetaTextureType != null && MemeMetaToJigMap.TryGetValue(memeMetaTextureType, out var type) ? type : null;
        }
    }
}
