/*
 * Represents one shader property as a name, a ShaderPropertyType and a runtime value whose object
 * type depends on the shader type. Unity persists only Name, Type and SerializedValue. The
 * serialization callbacks turn Value into that string before saving and parse it back after
 * loading, and Flags, Attributes and Description are not persisted. Texture values are a
 * TextureValue wrapping either a texture UID or a video asset.
 */
using QuanoRen.Core.Helpers.Utilities;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen.Core
{
    [Serializable]
    public class MaterialProperty : ISerializationCallbackReceiver, IHasKey<(string, ShaderPropertyType)>
    {
        public string Name;
        public ShaderPropertyType Type;
        public string SerializedValue;
        [NonSerialized] public ShaderPropertyFlags Flags;
        [NonSerialized] public string[] Attributes = Array.Empty<string>();
        [NonSerialized] public string Description;
        [NonSerialized] private object _value;
        public object Value { get => _value; set => _value = value; }

        public TextureValue TextureValue => Value as TextureValue; 

        public (string, ShaderPropertyType) GetKey()
        {
            return (Name, Type);
        }

        public MaterialProperty() 
        {}

        public MaterialProperty(string name , ShaderPropertyType type, object value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Keeps only the texture's UID. TryGetJigTexture resolves it again through
        /// DataManager.JigModelData on each call.
        /// </summary>
        public MaterialProperty(JigTexture jigTexture)
        {
            if (jigTexture == null)
            {
                throw new NullReferenceException("JIG: MaterialProperty constructor's parameter jigTexture is null, not handled");
            }

            Name = jigTexture.ShaderPropertyName;
            Type = ShaderPropertyType.Texture;
            _value = new TextureValue(TextureAssetType.JigTexture, new TextureValue.JigTextureWrapper()
            {
                UID = jigTexture.UID
            });
        }
        
        /// <summary>
        /// Video textures are always bound to "_MainTex" and store the asset itself rather than an
        /// identifier.
        /// </summary>
        public MaterialProperty(Core.Data.JigVideoAsset videoAsset)
        {
            Name = "_MainTex";
            Type = ShaderPropertyType.Texture;
            _value = new TextureValue(TextureAssetType.Video, videoAsset);
        }


        /// <summary>
        /// Matches only the exact stored type. A float 0.5 asked for as int returns false with
        /// value 0, and a null Value returns false for any T.
        /// </summary>
        public bool TryGetValue<T>(out T value)
        {
            object v = Value;
            if (v is T)
            {
                var temp = (T)v;
                value = temp;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// False when there is no TextureValue, when it holds something other than a UID wrapper,
        /// or when the UID no longer resolves to a texture.
        /// </summary>
        public bool TryGetJigTexture(out JigTexture jigTexture)
        {
            if (TextureValue != null && TextureValue.TryGetData<TextureValue.JigTextureWrapper>(out var data))
            {
                jigTexture = DataManager.JigModelData.Texture(data.UID);
                return jigTexture != null;
            }
            jigTexture = null;
            return false;
        }

        public bool TryGetJigVideo(out Core.Data.JigVideoAsset jigVideo)
        {
            if (TextureValue?.TryGetData<Core.Data.JigVideoAsset>(out var data) ?? false)
            {
                jigVideo = data;
                return true;
            }
            jigVideo = null;
            return false;
        }

        public bool IsVideoTexture()
        {
            if (TextureValue?.Type == TextureAssetType.Video)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes a shallow copy, except that Attributes gets its own array and an ICloneable Value
        /// is cloned. Any other reference Value is shared with the original. Attributes must not be
        /// null here.
        /// </summary>
        public MaterialProperty Clone()
        {
            MaterialProperty clone = (MaterialProperty)this.MemberwiseClone();
            clone.Attributes = (string[])Attributes.Clone();
            if (Value is ICloneable cloneable)
                clone._value = cloneable.Clone();

            return clone;
        }

        public void OnBeforeSerialize()

        {
            switch (Type)
            {
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    // Invariant culture keeps the decimal point as '.' on every device locale, so
                    // 0.5 is written "0.5", never "0,5".
                    SerializedValue = Value == null ? (string)null : Convert.ToString(Value, CultureInfo.InvariantCulture);
                    break;
                
                case ShaderPropertyType.Int:
                    SerializedValue = Value?.ToString();
                    break;
                
                default:
                    SerializedValue = JsonUtility.ToJson(Value);
                    break;
            }
        }

        public void OnAfterDeserialize()
        {
            // An empty string leaves Value as it is instead of resetting it.
            if (SerializedValue.IsNullOrEmpty()) return;

            switch (Type)
            {
                case ShaderPropertyType.Color:
                    Value = JsonUtility.FromJson<Color>(SerializedValue);
                    return;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    // Commas become points before an invariant parse, so "1,25" reads as 1.25. A
                    // string that still fails to parse leaves value at 0, and that 0 is stored.
                    float.TryParse(SerializedValue.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                    Value = value;
                    return;

                case ShaderPropertyType.Int:
                    // Parsed with the current culture and no comma handling; on failure 0 is
                    // stored.
                    int.TryParse(SerializedValue, out var intValue);
                    Value = intValue;
                    return;
                case ShaderPropertyType.Vector:
                    Value = JsonUtility.FromJson<Vector4>(SerializedValue);
                    return;

                case ShaderPropertyType.Texture:
                    Value = JsonUtility.FromJson<TextureValue>(SerializedValue);
                    return;

                // Other property types leave Value untouched after loading.
                default:
                    return;
            }
        }

        /// <summary>
        /// Name and Type must match first. Floats use Mathf.Approximately and Vector4 uses its
        /// exact component-wise Equals. Mixed types, such as float 1 and int 1, fall through to
        /// object.Equals and compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is MaterialProperty other))
                return false;

            if (Name != other.Name || Type != other.Type)
                return false;

            if (Value == null && other.Value == null)
                return true;

            if (Value == null || other.Value == null)
                return false;



            if (Value is float valueA && other.Value is float valueB)
            {
                return Mathf.Approximately(valueA, valueB);
            }

            if (Value is int intA && other.Value is int intB)
            {
                return intA == intB;
            }

            if (Value is Color colorA && other.Value is Color colorB)
            {
                return colorA == colorB;
            }

            if (Value is Vector4 vector4A && other.Value is Vector4 vector4B)
            {
                return vector4A.Equals(vector4B);
            }

            if (Value is TextureValue textureValueA && other.Value is TextureValue textureValueB)
            {
                return textureValueA.Equals(textureValueB);
            }

            return Value.Equals(other.Value);
        }
    }
}
