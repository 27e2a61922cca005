using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core;
using UnityEngine;

public partial class JigModelData
{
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
