using System.Collections.Generic;

namespace QuanoRen.Core
{
    public partial class JigTexture
    {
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
