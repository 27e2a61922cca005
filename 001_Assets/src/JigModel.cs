using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using System.Threading.Tasks;
using UnityEngine;

// A model file of a jig and the sub-meshes it brought in.
[Serializable]
public class JigModel
{
    public const string TEXT_BOX_TAG = "modelLibraryTextBox";
    public const string IMAGE_PLANE_TAG = "modelLibraryImagePlane";

    public string UID;
    public string OriginalUID;
    public string ModelName;
    public string FullFileName;
    public string Uri;
    public string Md5;
    public long OriginalFileSizeInBytes;
    public bool IsFlipped;
    public bool IsTrueScale = true;
    public bool HasTexture;
    public int TriangleCount;
    public int LibraryEntryId;
    public int LibraryItemId;
    public List<string> InternalTags = new List<string>();
    public List<string> Textures = new List<string>();
    public List<GuidToMeshNameMap> SubMeshes = new List<GuidToMeshNameMap>();

    [NonSerialized] public byte[] Bytes;
    [NonSerialized] public bool DoneImporting;
    [NonSerialized] public bool IsLocalFile;
    [NonSerialized] public MemeMetaFile MemeMetaToApplyOnImport;

    public JigModel()
    {
    }

    public JigModel(string fullFileName, string uri, string modelName)
    {
        UID = Guid.NewGuid().ToString();
        FullFileName = fullFileName;
        Uri = uri;
        ModelName = modelName;
    }

    public bool IsTextBox()
    {
        return InternalTags.Contains(TEXT_BOX_TAG);
    }

    public bool IsEasyImageVideoUpload()
    {
        return InternalTags.Contains(IMAGE_PLANE_TAG);
    }

    // Keeps the pipeline's description of the model for the import that follows.
    public bool TrySetMemeMetaFile(MemeMetaFile memeMetaFile)
    {
        if (memeMetaFile?.Asset3DData == null) return false;
        MemeMetaToApplyOnImport = memeMetaFile;
        return true;
    }

    // The model file and its textures, as uploading it to the library would count them.
    public long GetJigModelUsedBytes()
    {
        long total = OriginalFileSizeInBytes > 0 ? OriginalFileSizeInBytes : Bytes?.LongLength ?? 0;
        foreach (var uid in Textures.Distinct())
        {
            total += DataManager.JigModelData.Texture(uid)?.OriginalFileSizeInBytes ?? 0;
        }
        return total;
    }

    // Drops the texture from this model; when no other model uses it, from the jig too.
    public void RemoveTextureFromModel(JigTexture texture, bool deleteIfUnused)
    {
        if (texture == null) return;
        Textures.Remove(texture.UID);
        HasTexture = Textures.Count > 0;
        if (deleteIfUnused && !DataManager.JigModelData.Models.Any(m => m.Textures.Contains(texture.UID)))
        {
            DataManager.JigModelData.DeleteTextureFromData(texture);
        }
    }

    public JigModel Clone(string newUID)
    {
        var clone = (JigModel)MemberwiseClone();
        clone.UID = newUID;
        clone.OriginalUID = UID;
        clone.InternalTags = new List<string>(InternalTags);
        clone.Textures = new List<string>(Textures);
        clone.SubMeshes = SubMeshes.Select(s => s.Clone(Guid.NewGuid().ToString())).ToList();
        return clone;
    }

    public ModelFileFormat Format;

    // Applies the pipeline's description (materials, textures, parenting) to the imported children.
    public async Task LoadMemeMetaData(List<Transform> children, bool skipParenting)
    {
        if (MemeMetaToApplyOnImport == null) return;
        await MemeMetaUtility.LoadMemeMetaData(MemeMetaToApplyOnImport, children, skipParenting);
    }
}
