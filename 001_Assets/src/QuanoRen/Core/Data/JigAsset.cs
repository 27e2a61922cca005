using System;
using UnityEngine;

namespace QuanoRen.Core.Data
{
    // A file of a jig (a video or a sound) kept beside its models, with one address a language.
    [Serializable]
    public partial class JigAsset
    {
        public delegate void ThumbnailSetCallback(JigAsset sender, Texture2D thumbnail);

        public string UID;

        public event ThumbnailSetCallback OnThumbnailSet;

        [NonSerialized] private Texture2D _thumbnail;

        // The first frame of a video, once a player has rendered it; those waiting for it are told.
        public Texture2D Thumbnail
        {
            get => _thumbnail;
            set
            {
                _thumbnail = value;
                if (value != null) OnThumbnailSet?.Invoke(this, value);
            }
        }
    }
}
