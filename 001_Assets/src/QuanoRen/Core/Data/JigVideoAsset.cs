using System;
using System.Linq;

namespace QuanoRen.Core.Data
{
    // A video of a jig played as a texture: which asset, which part of it, and whether it loops.
    [Serializable]
    public class JigVideoAsset
    {
        public string VideoUID;
        public float StartSecs;
        public float EndSecs = -1f;
        public bool Loop = true;

        public JigVideoAsset()
        {
        }

        public JigVideoAsset(string uid)
        {
            VideoUID = uid;
        }

        public static bool Exists(JigVideoAsset videoAsset)
        {
            return videoAsset != null && !string.IsNullOrEmpty(videoAsset.VideoUID);
        }

        public JigAsset GetJigAsset()
        {
            return JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos.FirstOrDefault(v => v.UID == VideoUID);
        }

        public JigVideoAsset Clone()
        {
            return (JigVideoAsset)MemberwiseClone();
        }

        // The video's address in the jig's language; with preferLocal, the copy kept on the device if there is one.
        public string GetUrl(bool preferLocal = false)
        {
            return JigAssets.ResolveUrl(GetJigAsset(), ServerIOWorkshop.JigAssetTypes.video, preferLocal);
        }
    
    }
}
