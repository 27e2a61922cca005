using System;
using UnityEngine;

namespace QuanoRen.Core
{
    // A texture file of a jig and, once loaded, its texture.
    [Serializable]
    public partial class JigTexture
    {
        public string UID;
        public string md5;
        public string FileName;
        public string Uri;
        public string TextureType;
        public string ShaderPropertyName;
        public long OriginalFileSizeInBytes;

        [NonSerialized] public Texture2D UnityTexture;
        [NonSerialized] public bool DoneLoading;
    }
}
