using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core.Data
{
    // A file of a jig (a video or a sound) kept beside its models, with one address a language.
    [Serializable]
    public class JigAsset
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

        public List<LangURI> LangURIs = new List<LangURI>();

        // The address for the language at that index, or the first one when it has none.
        public LangURI GetLangUriByIndex(int index)
        {
            if (LangURIs == null || LangURIs.Count == 0) return null;
            return index >= 0 && index < LangURIs.Count ? LangURIs[index] : LangURIs[0];
        }

        public LangURI GetLangUriByTag(string languageTag)
        {
            return LangURIs?.FirstOrDefault(l => l.LanguageTag == languageTag);
        }
    
    }
}
