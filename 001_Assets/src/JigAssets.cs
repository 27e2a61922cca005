using System;
using System.Collections.Generic;
using QuanoRen.Core.Data;
using System.Linq;

// The videos and sounds of a jig.
[Serializable]
public class JigAssets
{
    public List<JigAsset> Videos = new List<JigAsset>();
    public List<JigAsset> Sounds = new List<JigAsset>();

    public JigAsset GetOrCreateVideoAsset(string url, int languageIndex, string assetFileId)
    {
        return GetOrCreate(Videos, url, languageIndex, null, assetFileId);
    }

    public JigAsset GetOrCreateVideoAsset(string url, string languageTag, string assetFileId)
    {
        return GetOrCreate(Videos, url, -1, languageTag, assetFileId);
    }

    public JigAsset GetOrCreateSoundAsset(string url, int languageIndex, string assetFileId)
    {
        return GetOrCreate(Sounds, url, languageIndex, null, assetFileId);
    }

    public JigAsset GetOrCreateSoundAsset(string url, string languageTag, string assetFileId)
    {
        return GetOrCreate(Sounds, url, -1, languageTag, assetFileId);
    }

    // Drops the assets no element, material or step names any more.
    public void CleanUpUnusedAssets()
    {
        var usedVideos = new HashSet<string>();
        var usedSounds = new HashSet<string>();
        foreach (var stage in JigSingleton<StageManager>.Instance.Stages ?? new List<StageData>())
        {
            if (JigSoundAsset.Exists(stage.StageSound)) usedSounds.Add(stage.StageSound.SoundUUID);
            if (stage.Elements == null) continue;
            foreach (var data in stage.Elements.Values)
            {
                if (JigSoundAsset.Exists(data?.Sound)) usedSounds.Add(data.Sound.SoundUUID);
                if (data?.Material != null && data.Material.TryGetVideo(out var video) && JigVideoAsset.Exists(video)) usedVideos.Add(video.VideoUID);
            }
        }
        foreach (var element in JigSingleton<ElementManager>.Instance.JigElements)
        {
            if (element == null) continue;
            if (JigVideoAsset.Exists(element.Video)) usedVideos.Add(element.Video.VideoUID);
            if (JigSoundAsset.Exists(element.Sound)) usedSounds.Add(element.Sound.SoundUUID);
        }
        Videos.RemoveAll(v => !usedVideos.Contains(v.UID));
        Sounds.RemoveAll(s => !usedSounds.Contains(s.UID));
    }

    // The same file uploaded again is the same asset; a new language of it is one more address.
    private static JigAsset GetOrCreate(List<JigAsset> assets, string url, int languageIndex, string languageTag, string assetFileId)
    {
        var asset = assets.FirstOrDefault(a => a.LangURIs.Any(l => l.AssetFileID == assetFileId || l.Uri == url));
        if (asset == null)
        {
            asset = new JigAsset { UID = System.Guid.NewGuid().ToString() };
            assets.Add(asset);
        }
        var langUri = languageTag != null ? asset.GetLangUriByTag(languageTag)
            : languageIndex >= 0 && languageIndex < asset.LangURIs.Count ? asset.LangURIs[languageIndex] : null;
        if (langUri == null)
        {
            langUri = new LangURI { LanguageTag = languageTag };
            if (languageTag == null && languageIndex >= 0)
            {
                while (asset.LangURIs.Count < languageIndex) asset.LangURIs.Add(new LangURI());
            }
            asset.LangURIs.Add(langUri);
        }
        langUri.Uri = url;
        langUri.AssetFileID = assetFileId;
        return asset;
    }

    public static string ResolveUrl(JigAsset asset, ServerIOWorkshop.JigAssetTypes type, bool preferLocal)
    {
        if (asset == null) return null;
        if (preferLocal)
        {
            var jigId = DataManager.JigMetaData.Id;
            if (!string.IsNullOrEmpty(jigId))
            {
                var local = FileIOCore.GetJigAssetPath(jigId, type, asset.UID);
                if (!string.IsNullOrEmpty(local)) return local;
            }
        }
        return asset.GetLangUriByIndex(DataManager.JigMetaData.DefaultLanguageIndex)?.Uri;
    }
}
