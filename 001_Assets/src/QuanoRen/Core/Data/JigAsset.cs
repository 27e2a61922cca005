using System;

namespace QuanoRen.Core.Data
{
    // A file of a jig (a video or a sound) kept beside its models.
    [Serializable]
    public class JigAsset
    {
        public string UID;
    }
}
