using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen.Extensions
{
    // What a material lets the user do with it, and its shader's properties read and written as MaterialProperty
    // values.
    public static class MaterialExtensions
    {
        // Whether the user may put an image of their own on the material: its shader has a main texture.
        public static bool AllowsCustomTextures(this Material material)
        {
            return material != null && material.HasProperty("_MainTex");
        }

        public static bool TryGetColor(this Material material, string name, out Color color)
        {
            bool has = material != null && material.HasColor(name);
            color = has ? material.GetColor(name) : default;
            return has;
        }

        public static bool TryGetFloat(this Material material, string name, out float value)
        {
            bool has = material != null && material.HasFloat(name);
            value = has ? material.GetFloat(name) : default;
            return has;
        }

        // True when the material has that texture property and a texture is set on it.
        public static bool TryGetTexture(this Material material, string name, out Texture texture)
        {
            texture = material != null && material.HasTexture(name) ? material.GetTexture(name) : null;
            return texture != null;
        }

        // Smoothness (roughness slot), metallic and ambient occlusion strength of the standard shader.
        public static void SetRMA(this Material material, float r, float m, float a)
        {
            material.SetFloat("_Glossiness", r);
            material.SetFloat("_Metallic", m);
            material.SetFloat("_OcclusionStrength", a);
        }

        // Tweens the main colour; a colour already within the tolerance of the target (on every channel) is set
        // at once.
        public static Tweener DOColor(this Material material, Color endValue, float duration, float tolerance)
        {
            Color current = material.color;
            bool close = Mathf.Abs(current.r - endValue.r) <= tolerance && Mathf.Abs(current.g - endValue.g) <= tolerance &&
                         Mathf.Abs(current.b - endValue.b) <= tolerance && Mathf.Abs(current.a - endValue.a) <= tolerance;
            return material.DOColor(endValue, close ? 0f : duration);
        }

        // Sets a property's value, tweening numbers, colours and vectors over the duration with the ease.
        public static void SetProperty(this Material material, ShaderPropertyType type, string name, object value, float tweenDuration = 0f, EaseFunction ease = null)
        {
            switch (type)
            {
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                case ShaderPropertyType.Int:
                    float number = System.Convert.ToSingle(value);
                    if (tweenDuration > 0f) Eased(material.DOFloat(number, name, tweenDuration), ease);
                    else material.SetFloat(name, number);
                    break;
                case ShaderPropertyType.Color:
                    Color color = value is Color c ? c : (Vector4)value;
                    if (tweenDuration > 0f) Eased(DOTween.To(() => material.GetColor(name), v => material.SetColor(name, v), color, tweenDuration).SetTarget(material), ease);
                    else material.SetColor(name, color);
                    break;
                case ShaderPropertyType.Vector:
                    Vector4 vector = value is Vector4 v4 ? v4 : (Color)value;
                    if (tweenDuration > 0f)
                    {
                        Vector4 from = material.GetVector(name);
                        Eased(DOVirtual.Float(0f, 1f, tweenDuration, t => material.SetVector(name, from + (vector - from) * t)).SetTarget(material), ease);
                    }
                    else material.SetVector(name, vector);
                    break;
                case ShaderPropertyType.Texture:
                    material.SetTexture(name, value as Texture ?? (value is TextureValue tv && tv.TryGetData(out Texture t2) ? t2 : null));
                    break;
            }
        }

        static void Eased(Tweener tween, EaseFunction ease)
        {
            if (ease != null) tween.SetEase(ease);
        }

        // The shader's properties with the material's values (textures as Texture2D texture values), optionally only
        // those of the given kinds; hidden properties only when asked.
        public static List<MaterialProperty> GetShaderProperties(this Material material, bool includeHidden = false, bool includeValues = true, params ShaderPropertyType[] filter)
        {
            var properties = new List<MaterialProperty>();
            Shader shader = material != null ? material.shader : null;
            if (shader == null) return properties;

            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                ShaderPropertyType type = shader.GetPropertyType(i);
                ShaderPropertyFlags flags = shader.GetPropertyFlags(i);
                if (filter != null && filter.Length > 0 && !filter.Contains(type)) continue;
                if (!includeHidden && (flags & ShaderPropertyFlags.HideInInspector) != 0) continue;

                string name = shader.GetPropertyName(i);
                object value = null;
                if (includeValues)
                {
                    value = type switch
                    {
                        ShaderPropertyType.Color => material.GetColor(name),
                        ShaderPropertyType.Vector => material.GetVector(name),
                        ShaderPropertyType.Texture => new TextureValue(TextureAssetType.Texture2D, material.GetTexture(name) as Texture2D),
                        ShaderPropertyType.Int => material.GetInt(name),
                        _ => material.GetFloat(name),
                    };
                }
                properties.Add(new MaterialProperty(name, type, value)
                {
                    Flags = flags,
                    Attributes = shader.GetPropertyAttributes(i),
                    Description = shader.GetPropertyDescription(i),
                });
            }
            return properties;
        }
    }
}
