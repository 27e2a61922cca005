using System;

namespace QuanoRen.Core
{
    // A texture file of a jig.
    [Serializable]
    public class JigTexture
    {
        public string UID;
        public string md5;
        public string FileName;
        public string Uri;
        public string TextureType;
        public string ShaderPropertyName;
    }
}
