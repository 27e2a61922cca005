using System;

namespace QuanoRen.Core.Data
{
    // A video of a jig, played as a texture.
    [Serializable]
    public class JigVideoAsset
    {
        public string VideoUID;
    }
}
