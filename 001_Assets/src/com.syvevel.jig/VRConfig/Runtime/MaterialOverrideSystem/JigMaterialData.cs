/*
 * Holds a material's shader keywords and property list, and prunes texture properties whose jig
 * texture or video no longer exists in the DataManager's data. TextureValue keeps a texture slot's
 * payload as a plain object at runtime. Through Unity's serialization callbacks it stores that
 * payload as a JSON string and rebuilds it after load, with the payload type chosen by Type.
 * Texture2D payloads are never written to that string and come back null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Data;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen.Core
{
    /// <summary>
    ///     Material data of a RenderedElement, wrapped in a serializable class.
    /// </summary>
    public class JigMaterialData
    {
        public readonly string[] Keywords;
        public List<MaterialProperty> ShaderProperties;

        /// <summary>
        /// Stores both arguments by reference without copying, so later edits to the passed list
        /// show up in ShaderProperties.
        /// </summary>
        public JigMaterialData(string[] keywords, List<MaterialProperty> shaderProperties)
        {
            ShaderProperties = shaderProperties;
            Keywords = keywords;
        }

        /// <summary>
        ///     Deletes all texture properties that are not valid anymore.
        /// </summary>
        public void DeleteUnusedTextureProperties()
        {
            if (ShaderProperties == null) return;
            // A property is removed when it is null, or when it is a texture whose jig texture UID
            // lookup returns null or whose video UID matches no entry in the loaded video assets;
            // every non-texture property stays.
            ShaderProperties.RemoveAll(property =>
                                       {
                                           if (property == null) return true; // Remove null entries.
                                           if (property.Type != ShaderPropertyType.Texture) return false; // Keep non-texture props.
                                           var jigTextureFound
                            = property.TryGetJigTexture(out var jigTexture) && DataManager.JigModelData.Texture(jigTexture.UID) == null;
                                           var jigVideoFound
                            = property.TryGetJigVideo(out var jigVideo) && !JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos.Any((x)
                                                                                                                                              =>
                                                                                                                                                  x.UID ==
                                                                                                                                                  jigVideo.VideoUID);
                                           // A texture property holding neither a jig texture nor
                                           // a video gets false from both checks and is kept.
                                           return jigTextureFound || jigVideoFound;
                                       });
        }
    }

    [Serializable]
    public class TextureValue : ICloneable, ISerializationCallbackReceiver
    {
        // The serialized JSON string representing _data.
        [SerializeField] private string _dataString;

        public TextureAssetType Type;

        private object _data; // Runtime object, can be JigTextureWrapper or JigVideoAsset

        public bool IsSet => _data != null;

        public TextureValue(TextureAssetType type, object data = null)
        {
            Type = type;
            _data = data;
        }

        /// <summary>
        /// Replaces the payload without touching Type, so the caller must keep Type matching the
        /// payload, since deserialization picks the JSON target type from Type.
        /// </summary>
        public void SetData<T>(T data)
        {
            _data = data;
        }

        /// <summary>
        /// Returns false with default(T) when the payload is null or not a T; for example, a boxed
        /// JigTextureWrapper matches both T = JigTextureWrapper and T = object.
        /// </summary>
        public bool TryGetData<T>(out T data)
        {
            data = _data is T typed ? typed : default;
            return _data is T;
        }

        /// <summary>
        /// The copy shares the same payload object reference rather than a duplicate.
        /// </summary>
        public object Clone()
        {
            return new TextureValue(Type, _data);
        }

        public void OnBeforeSerialize()
        {
            // When this returns early, _dataString is left holding whatever it held before.
            if (_data == null || Type == TextureAssetType.Texture2D)
                return;
            _dataString = JsonUtility.ToJson(_data);
        }

        public void OnAfterDeserialize()
        {
            // An empty string leaves the current _data untouched.
            if (string.IsNullOrEmpty(_dataString))
                return;

            switch (Type)
            {
                case TextureAssetType.JigTexture:
                    _data = JsonUtility.FromJson<JigTextureWrapper>(_dataString);
                    break;
                case TextureAssetType.Video:
                    _data = JsonUtility.FromJson<JigVideoAsset>(_dataString);
                    break;
                case TextureAssetType.Texture2D:
                    _data = null;
                    break;
                default:
                    Debug.LogError($"Unsupported TextureAssetType after deserialize: {Type}");
                    _data = null;
                    break;
            }
        }

        /// <summary>
        /// Two unset values are equal, and a set value never equals an unset one. Otherwise both
        /// must share Type, and their payloads are compared with object.Equals, which for the boxed
        /// wrapper struct compares its UID field.
        /// </summary>
        public bool Equals(TextureValue other)
        {
            if (!IsSet && !other.IsSet) return true;
            if (!IsSet || !other.IsSet) return false;
            if (Type != other.Type) return false;

            // Typed payloads (Video, JigTextureWrapper) live as object. Treat two null payloads as equal
            // so deserialized "all typed-payload-null" TextureValues compare equal; otherwise unbox via
            // object.Equals.
            if (TryGetData(out object ourPayload) && other.TryGetData(out object otherPayload))
            {
                if (ourPayload == null && otherPayload == null) return true;
                if (ourPayload == null || otherPayload == null) return false;
                return object.Equals(ourPayload, otherPayload);
            }

            return true;
        }

        [Serializable]
        public struct JigTextureWrapper
        {
            public string UID;
        }
    }
}
