using System.Collections.Generic;
using static QuanoRen.Core.ServerResponse.MemeMetaResponse.Asset3DData.MaterialData;

namespace QuanoRen.Core
{
    // Which of the pipeline's material values and textures each material preset takes.
    public static class MemeMetaPresetRules
    {
        // A user-defined material keeps its own look: none of the pipeline's values are applied.
        public static readonly Dictionary<MaterialPresetType, HashSet<string>> AllowedShaderPropsByPreset =
            new Dictionary<MaterialPresetType, HashSet<string>>
            {
                { MaterialPresetType.UserDefined, new HashSet<string>() },
                { MaterialPresetType.Standard, new HashSet<string> { "_Color", "_EmissionColor", "_Glossiness", "_Metallic", "_BumpScale" } },
                { MaterialPresetType.RPT, new HashSet<string> { "_Color", "_BumpScale" } },
                { MaterialPresetType.XRay, new HashSet<string> { "_Color" } },
                { MaterialPresetType.Unlit, new HashSet<string> { "_Color" } },
                { MaterialPresetType.Flow, new HashSet<string> { "_Color", "_EmissionColor" } }
            };

        // A preset that is absent takes every texture type; one with an empty set takes none.
        public static readonly Dictionary<MaterialPresetType, HashSet<string>> AllowedTextureTypesByPreset =
            new Dictionary<MaterialPresetType, HashSet<string>>
            {
                { MaterialPresetType.RPT, new HashSet<string> { "diffuse", "normal" } },
                { MaterialPresetType.XRay, new HashSet<string>() },
                { MaterialPresetType.Unlit, new HashSet<string> { "diffuse" } },
                { MaterialPresetType.Flow, new HashSet<string> { "diffuse" } }
            };

        // UserDefined, or a preset this build does not know: the element keeps its material.
        public static bool IsUserDefinedLike(MaterialPresetType preset)
        {
            return preset == MaterialPresetType.UserDefined || !AllowedShaderPropsByPreset.ContainsKey(preset);
        }
    }
}
