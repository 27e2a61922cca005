using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core;
using UnityEngine;

// The models, meshes, materials and textures of a jig.
[Serializable]
public class JigModelData
{
    public List<JigModel> Models = new List<JigModel>();
    public List<JigMesh> Meshes = new List<JigMesh>();
    public List<JigMaterial> Materials = new List<JigMaterial>();
    public List<JigTexture> Textures = new List<JigTexture>();

    public bool HasTexture => Textures.Count > 0;

    public int TriangleCount => Models.Sum(m => m.TriangleCount);

    public JigModel Model(string uid)
    {
        return Models.FirstOrDefault(m => m.UID == uid);
    }

    public JigMesh Mesh(string uid)
    {
        return Meshes.FirstOrDefault(m => m.UID == uid);
    }

    public JigMaterial Material(int id)
    {
        return Materials.FirstOrDefault(m => m.Id == id);
    }

    public JigTexture Texture(string uid)
    {
        return Textures.FirstOrDefault(t => t.UID == uid);
    }

    public JigTexture Texture(Texture2D texture)
    {
        return texture == null ? null : Textures.FirstOrDefault(t => t.UnityTexture == texture);
    }

    public JigTexture TextureForMd5(string md5, string textureType)
    {
        return Textures.FirstOrDefault(t => t.md5 == md5 && (string.IsNullOrEmpty(textureType) || t.TextureType == textureType));
    }

    // Sub-objects of all models; without empties and inner parents when only rendered parts count.
    public int GetSubmeshCount(bool includeNonRendered = true)
    {
        return includeNonRendered ? Meshes.Count : Meshes.Count(m => m.Type == JigElementType.RenderedPart);
    }

    public void DeleteModel(string uid)
    {
        var model = Model(uid);
        if (model == null) return;
        Models.Remove(model);
        var meshUIDs = new HashSet<string>(model.SubMeshes.Select(s => s.UID));
        Meshes.RemoveAll(m => meshUIDs.Contains(m.UID));
        foreach (var textureUID in model.Textures.ToList())
        {
            model.RemoveTextureFromModel(Texture(textureUID), true);
        }
    }

    // A copy of the model with new guids for it and each of its sub-meshes (and their meshes).
    public JigModel DuplicateModel(string uid)
    {
        var source = Model(uid);
        if (source == null) return null;
        var copy = source.Clone(Guid.NewGuid().ToString());
        for (int i = 0; i < source.SubMeshes.Count; i++)
        {
            var mesh = Mesh(source.SubMeshes[i].UID);
            if (mesh != null) Meshes.Add(mesh.Clone(copy.SubMeshes[i].UID));
        }
        Models.Add(copy);
        return copy;
    }

    public void DeleteTextureFromData(JigTexture texture)
    {
        if (texture == null) return;
        Textures.Remove(texture);
        foreach (var model in Models)
        {
            model.Textures.Remove(texture.UID);
            model.HasTexture = model.Textures.Count > 0;
        }
    }

    public bool HasGLBModels()
    {
        return Models.Any(m => m.Format == ModelFileFormat.GLB);
    }

    // Drops the models none of whose sub-meshes has an element in the scene any more.
    public void CleanUpUnusedModels()
    {
        var usedModelUIDs = new HashSet<string>(JigSingleton<ElementManager>.Instance.JigElements
            .Where(e => e != null).Select(e => e.ModelUID));
        foreach (var model in Models.Where(m => !usedModelUIDs.Contains(m.UID)).ToList())
        {
            DeleteModel(model.UID);
        }
    }

    // Each model's texture list from the textures its elements' materials use on any step.
    public void RebuildModelsTextureLists(JigModel onlyModel = null)
    {
        var models = onlyModel != null ? new List<JigModel> { onlyModel } : Models;
        var stages = JigSingleton<StageManager>.Instance.Stages ?? new List<StageData>();
        foreach (var model in models)
        {
            var used = new List<string>();
            foreach (var stage in stages)
            {
                if (stage?.Elements == null) continue;
                foreach (var pair in stage.Elements)
                {
                    if (pair.Key == null || pair.Value?.Material?.Properties == null) continue;
                    var element = pair.Key.GetComponent<JigElement>();
                    if (element == null || element.ModelUID != model.UID) continue;
                    foreach (var property in pair.Value.Material.Properties.Values)
                    {
                        if (property.TryGetJigTexture(out var texture) && texture != null && !used.Contains(texture.UID))
                            used.Add(texture.UID);
                    }
                }
            }
            model.Textures = used;
            model.HasTexture = used.Count > 0;
        }
    }
}
