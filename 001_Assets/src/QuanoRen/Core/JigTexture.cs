using System;
using UnityEngine;
using System.Collections.Generic;

namespace QuanoRen.Core
{
    // A texture file of a jig and, once loaded, its texture.
    [Serializable]
    public class JigTexture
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

        // True when no element of that model uses this texture on any step.
        public bool IsUnusedInModel(string modelUID)
        {
            foreach (var stage in JigSingleton<StageManager>.Instance.Stages ?? new List<StageData>())
            {
                if (stage?.Elements == null) continue;
                foreach (var pair in stage.Elements)
                {
                    if (pair.Key == null || pair.Value?.Material?.Properties == null) continue;
                    var element = pair.Key.GetComponent<JigElement>();
                    if (element == null || element.ModelUID != modelUID) continue;
                    foreach (var property in pair.Value.Material.Properties.Values)
                    {
                        if (property.TryGetJigTexture(out var texture) && texture?.UID == UID) return false;
                    }
                }
            }
            return true;
        }
    
    }
}
