using System;
using System.Linq;

namespace QuanoRen.Core.Data
{
    // A sound of a step or an element, naming one of the jig's sound assets.
    [Serializable]
    public class JigSoundAsset
    {
        public string SoundUUID;

        public JigSoundAsset()
        {
        }

        public JigSoundAsset(string uid)
        {
            SoundUUID = uid;
        }

        public static bool Exists(JigSoundAsset soundAsset)
        {
            return soundAsset != null && !string.IsNullOrEmpty(soundAsset.SoundUUID);
        }

        public JigAsset GetJigAsset()
        {
            return JigSingleton<DataManager>.Instance.JigData.JigAssets.Sounds.FirstOrDefault(s => s.UID == SoundUUID);
        }

        public string GetUrl(bool preferLocal = false)
        {
            return JigAssets.ResolveUrl(GetJigAsset(), ServerIOWorkshop.JigAssetTypes.sound, preferLocal);
        }
    
    }
}
