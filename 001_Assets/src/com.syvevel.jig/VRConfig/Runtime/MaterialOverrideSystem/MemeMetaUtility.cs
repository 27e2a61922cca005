/*
 * Applies a MemeMeta description to the transforms of an imported model. LoadMemeMetaData builds
 * lookup maps from the file once and passes them to two passes that run in order: an optional
 * synchronous re-parenting pass, then an awaited pass that sets materials, shader properties and
 * textures on each mesh. Both passes match a transform to a mesh the same way. They take the
 * transform name through NamePart, replace spaces with underscores, and compare the result with
 * the mesh's GetUnityName. SetMaterialPresetFromName is a separate step that picks a preset from a
 * material's name. That preset later decides whether the material is swapped and which properties
 * and textures pass the MemeMetaPresetRules allow-lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuanoRen.Core.Data;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using static QuanoRen.Core.ServerResponse.MemeMetaResponse.Asset3DData;
using QuanoRen.JigElements;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen.Core
{
    /// <summary>
    /// Holds no state of its own; each method works on its arguments and on the JigSingleton
    /// managers it reaches for.
    /// </summary>
    public static class MemeMetaUtility
    {
        /// <summary>
        /// A null file only logs and returns, so the children are left untouched. Parenting
        /// finishes before any material work starts, because it is synchronous and is called before
        /// the awaited material pass.
        /// </summary>
        public static async Task LoadMemeMetaData(MemeMetaFile memeMetaToApply, List<Transform> children, bool skipParenting = false)
        {
            if (memeMetaToApply == null)
            {
                Debug.LogError("[MemeMeta] MemeMeta file was null.");
                return;
            }

            // These maps are built once and shared by both passes, so each mesh, material and
            // texture lookup is a dictionary hit rather than a new scan of the file.
            var meshToMaterialDataMap = memeMetaToApply.CreateMeshToMaterialDataMap();
            var textureIdToDataMap = memeMetaToApply.CreateTextureIdToDataMap();

            if (!skipParenting)
            {
                var meshIdToDataMap = memeMetaToApply.CreateMeshIdToDataMap();
                LoadMemeMetaParenting(memeMetaToApply, children, meshIdToDataMap);
            }
            await LoadMemeMetaMaterialsAndTextures(memeMetaToApply, children, meshToMaterialDataMap, textureIdToDataMap);
        }

        /// <summary>
        /// The result lives only in MaterialPreset and MaterialPresetId. For example,
        /// "JIG_Flow_Inst3" loses "JIG" to become "_Flow_Inst3", then its leading separators to
        /// become "Flow_Inst3", then is cut at "_Inst" to give "Flow". If the manager lists a
        /// "Flow" entry, the preset becomes Flow with that entry's MaterialId.
        /// </summary>
        public static void SetMaterialPresetFromName(this MaterialData memeMetaMaterial)
        {
            var manager = JigSingleton<MaterialManager>.Instance;
            // On this early return the preset fields are not written, so the material keeps
            // whatever preset it already had.
            if (manager == null || manager.MaterialList.IsNullOrEmpty())
            {
                Debug.LogError("[MemeMeta] MaterialManager is null or MaterialList is null. Cannot resolve material preset from name.");
                return;
            }
            var rawName = memeMetaMaterial.MaterialName;
            var  materialName = rawName;
            // The prefix test ignores case. A name without the prefix becomes UserDefined with id
            // -1 and is never looked up in the manager.
            if (materialName.StartsWith("JIG", System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Strip JIG and any separators ("_" or spaces) after it.
                materialName = materialName.Substring("JIG".Length);
                materialName = materialName.TrimStart('_', ' ');
            }
            else
            {
                SetPreset(memeMetaMaterial, MaterialData.MaterialPresetType.UserDefined, -1);
                return;
            }
            // Cut off _Inst* suffix if present
            var instIndex = materialName.IndexOf("_Inst", System.StringComparison.InvariantCultureIgnoreCase);
            if (instIndex >= 0)
                materialName = materialName.Substring(0, instIndex);
            // Convert to the display name format used in MaterialManager
            var displayName = materialName.Replace('_', ' ').Trim();
            var matchingMaterial = JigSingleton<MaterialManager>.Instance.MaterialList.FirstOrDefault(
                                                                                                       m => string.Equals(
                                                                                                                          m.DisplayName,
                                                                                                                          displayName,
                                                                                                                          System.StringComparison.InvariantCultureIgnoreCase));
            var isRpt = matchingMaterial != null;
            if (isRpt)
            {
                // The switch tests the matched entry's own DisplayName with exact case, not the
                // computed name. A list entry spelled "unlit" would therefore skip these cases and
                // end up as RPT.
                switch (matchingMaterial.DisplayName)
                {
                    case "X-Ray":
                        SetPreset(memeMetaMaterial, MaterialData.MaterialPresetType.XRay, matchingMaterial.MaterialId);
                        return;
                    case "Unlit":
                        SetPreset(memeMetaMaterial, MaterialData.MaterialPresetType.Unlit, matchingMaterial.MaterialId);
                        return;
                    case "Flow":
                        SetPreset(memeMetaMaterial, MaterialData.MaterialPresetType.Flow, matchingMaterial.MaterialId);
                        return;
                    case "Standard":
                        SetPreset(memeMetaMaterial, MaterialData.MaterialPresetType.Standard, matchingMaterial.MaterialId);
                        return;
                }
            }
            // Reached in two cases: no entry matched, giving UserDefined with -1, or an entry
            // matched but is not one of the four named presets, giving RPT with that entry's id.
            SetPreset(memeMetaMaterial, isRpt ? MaterialData.MaterialPresetType.RPT : MaterialData.MaterialPresetType.UserDefined,
                      isRpt ? matchingMaterial.MaterialId : -1);
        }

        /// <summary>
        /// Writes the preset and its id together, so the two fields never come from different
        /// decisions.
        /// </summary>
        private static void SetPreset(this MaterialData memeMetaMaterial, MaterialData.MaterialPresetType preset, int presetId)
        {
            memeMetaMaterial.MaterialPreset   = preset;
            memeMetaMaterial.MaterialPresetId = presetId;
        }

        /// <summary>
        /// Any preset that MemeMetaPresetRules does not class as user-defined-like gives true and
        /// the stored id, and the caller then swaps the element's material to it.
        /// </summary>
        private static bool TryGetMaterialPresetID(MaterialData memeMetaMaterial, out int presetId)
        {
            if (!MemeMetaPresetRules.IsUserDefinedLike(memeMetaMaterial.MaterialPreset))
            {
                presetId = memeMetaMaterial.MaterialPresetId;
                return true;
            }

            // UserDefined or any unknown preset: no material swap, keep the element's current material.
            presetId = -1;
            return false;
        }

        /// <summary>
        /// Returns null only when the data is null; otherwise it returns a list, which may be
        /// empty. Presets missing from the allow-list table use the UserDefined entry.
        /// </summary>
        private static List<MaterialProperty> GetMemeMetaMaterialProperties(MaterialData materialData, MaterialData.MaterialPresetType type)
        {
            if (materialData == null)
            {
                Debug.LogWarning("[MemeMeta] Material data is null. Cannot apply material.");
                return null;
            }

            // Filter properties based on preset allow-list.
            if (!MemeMetaPresetRules.AllowedShaderPropsByPreset.TryGetValue(type, out var allowed))
            {
                // Treat unknown presets like UserDefined (no overrides).
                allowed = MemeMetaPresetRules.AllowedShaderPropsByPreset[MaterialData.MaterialPresetType.UserDefined];
            }

            // Build only allowed `MaterialProperty` objects.
            var allowedProperties = new List<MaterialProperty>();

            // A local function that captures the allowed set and the result list. Each candidate
            // is added only if its shader property name appears in the preset's set.
            void AddIfAllowed(string propName, ShaderPropertyType propType, object value)
            {
                if (allowed.Contains(propName))
                    allowedProperties.Add(new MaterialProperty(propName, propType, value));
            }

            AddIfAllowed("_Color", ShaderPropertyType.Color, materialData.Color);
            AddIfAllowed("_EmissionColor", ShaderPropertyType.Color, materialData.Emission);
            // Roughness is inverted into glossiness, so a roughness of 0.3 is written as 0.7.
            AddIfAllowed("_Glossiness", ShaderPropertyType.Float, 1f - materialData.Roughness);
            AddIfAllowed("_Metallic", ShaderPropertyType.Float, materialData.Metallic);
            AddIfAllowed("_BumpScale", ShaderPropertyType.Float, materialData.NormalIntensity);

            return allowedProperties;
        }

        /// <summary>
        /// Missing IDs are references whose TextureID is absent from the map. They are returned
        /// rather than logged, and the list can hold duplicates. On the early returns the texture
        /// list is null and nothing has been recorded as missing.
        /// </summary>
        private static async Task<(List<JigTexture> textures, List<string> missingIds)> DownloadMemeMetaTextures(List<MaterialData.TextureReference> textureReferences,
                                                                                                                  Dictionary<string, Asset3DData.TextureResourceData> textureIdToDataMap,
                                                                                                                  MaterialData.MaterialPresetType materialPresetType)
        {
            var missingTextureIds = new List<string>();

            if (textureReferences.IsNullOrEmpty() || textureIdToDataMap == null)
            {
                Debug.LogWarning("[MemeMeta] No texture references. Skipping applying textures.");
                return (null, missingTextureIds);
            }

            // Determine which shader texture property types are allowed for this preset.
            // When allowedTextureTypes is null, no filtering happens.
            MemeMetaPresetRules.AllowedTextureTypesByPreset.TryGetValue(materialPresetType, out var allowedTextureTypes);

            // Preset with empty set means 'never allow textures'. Exit early to avoid unnecessary work.
            if (allowedTextureTypes != null && allowedTextureTypes.Count == 0)
                return (null, missingTextureIds);

            // The downloads start inside the loop without being awaited, so all textures for this
            // material are fetched concurrently and then awaited together.
            var tasks = new List<Task<JigTexture>>();

            foreach (var textureReference in textureReferences)
            {
                if (textureReference.TextureID.IsNullOrEmpty())
                {
                    Debug.LogError("[MemeMeta] Skipped texture application: Missing TextureID.");
                    continue;
                }
                // An ID with no resource data is only recorded for the caller's summary. An empty
                // ID or an unknown texture type is logged right away and not recorded.
                var supportedTextureDataFound  = textureIdToDataMap.TryGetValue(textureReference.TextureID, out var textureResourceData);
                if (!supportedTextureDataFound)
                {
                    missingTextureIds.Add(textureReference.TextureID);
                    continue;
                }

                // The missing-data check runs before the type check, so a reference that has both
                // problems is counted as missing.
                var textureType = JigTextureType.FromMemeMetaTextureType(textureReference.Property);
                if (textureType.IsNullOrEmpty())
                {
                    Debug.LogError($"[MemeMeta] Unknown textureType found in MemeMeta. Type {textureReference.Property}. Cannot build texture.");
                    continue;
                }

                // Filter texture reference by preset-allowed texture types.
                if (allowedTextureTypes != null && !allowedTextureTypes.Contains(textureType))
                    continue;

                var jigTexture = JigSingleton<TextureManagerWorkshop>.Instance.BuildMemeMetaTexture(textureResourceData, textureType);
                tasks.Add(DownloadMemeMetaTexture(jigTexture));
            }
            // With no tasks WhenAll gives an empty array, so the caller receives an empty list
            // rather than null. Null results are filtered out before returning.
            var result  = await Task.WhenAll(tasks);
            var jigTextures = result?.Where(t => t != null).ToList();
            return (jigTextures, missingTextureIds);
        }

        /// <summary>
        /// A texture already held locally with the same md5 and texture type is reused. A URL
        /// download happens only when no such texture is found.
        /// </summary>
        private static async Task<JigTexture> DownloadMemeMetaTexture(JigTexture texture)
        {
            // Attempt to find a local texture before a download.
            var localTexture = DataManager.JigModelData.TextureForMd5(texture.md5, texture.TextureType);
            if (localTexture != null)
            {
                return localTexture;
            }

            return await FileIOCore.GetTextureFromUrlAsync(texture, texture.Uri);
        }

        /// <summary>
        /// Meshes are processed one after another, and each mesh's texture downloads are awaited
        /// before the next mesh starts. For each mesh the steps run in order: material swap, then
        /// shader properties, then textures.
        /// </summary>
        private static async Task LoadMemeMetaMaterialsAndTextures(
            MemeMetaFile memeMetaToApply,
            List<Transform> children,
            Dictionary<Asset3DData.MeshData, MaterialData> meshToMaterialDataMap,
            Dictionary<string, Asset3DData.TextureResourceData> textureIdToDataMap)
        {
            if (children.IsNullOrEmpty())
            {
                Debug.LogError("[MemeMeta] No children were found when trying to apply MemeMeta materials.");
                return;
            }
            if (meshToMaterialDataMap == null)
            {
                Debug.LogError("[MemeMeta] No material data was found when trying to apply MemeMeta materials.");
                return;
            }
            if (textureIdToDataMap == null)
            {
                Debug.LogError("[MemeMeta] No texture data was found when trying to apply MemeMeta materials.");
                return;
            }

            // Emit the file-level diagnostic at most once per import. Per-mesh "mesh transform not found"
            // entries are enough on their own; this guards against accidentally dumping hundreds of lines
            // if every mesh fails.
            var diagnosticEmitted = false;

            // Several MemeMeta meshes can reference the same missing texture id; dedupe to one entry per
            // texture and let the summary include the group of affected meshes.
            var missingTextureToMeshNames = new Dictionary<string, HashSet<string>>();

            foreach (var mesh in memeMetaToApply.Asset3DData.Meshes)
            {
                var meshUnityName = mesh.GetUnityName();
                // The match is exact and case-sensitive after the space-to-underscore replacement,
                // and the first matching transform wins.
                var instance = children.FirstOrDefault(
                                                       t => t.name.NamePart().Replace(" ", "_") == meshUnityName);
                if (instance == null)
                {
                    Debug.LogError($"[MemeMeta] Mesh transform not found for: {mesh.Name}");
                    if (!diagnosticEmitted)
                    {
                        diagnosticEmitted = true;
                        EmitMemeMetaLookupDiagnostic(memeMetaToApply, children);
                    }
                    continue;
                }

                if (!instance.TryGetComponent(out JigElement jigElement))
                {
                    Debug.LogError($"[MemeMeta] JigElement missing on mesh: {mesh.Name}");
                    continue;
                }
                // A transform without a RenderedElement is skipped silently, while a missing
                // JigElement is logged.
                if (!instance.TryGetComponent(out RenderedElement renderedElement))
                    continue;
                // The map is keyed by the MeshData object itself, so the lookup uses the same
                // instance taken from Asset3DData.Meshes.
                if (!meshToMaterialDataMap.TryGetValue(mesh, out var materialData) || materialData == null)
                {
                    Debug.LogWarning($"[MemeMeta] Material data missing or null for mesh: {mesh.Name}");
                    continue;
                }
                // The material is swapped only for non-user-defined presets. Properties are still
                // applied in every case, filtered by the preset's allow-list.
                if (TryGetMaterialPresetID(materialData, out var materialPresetId))
                    renderedElement.SetMaterial(materialPresetId);
                var materialProperties = GetMemeMetaMaterialProperties(materialData, materialData.MaterialPreset);
                if (materialProperties != null)
                    foreach (var materialProperty in materialProperties)
                        renderedElement.ApplyMaterialProperty(materialProperty);
                var (textures, missingIds) = await DownloadMemeMetaTextures(materialData.TextureReferenceData, textureIdToDataMap,
                                                                 materialData.MaterialPreset);

                // Distinct stops a mesh that references the same missing ID twice from being
                // handled twice. The HashSet also merges meshes that share a Name into one entry.
                if (missingIds.Count > 0)
                {
                    foreach (var missingId in missingIds.Distinct())
                    {
                        if (!missingTextureToMeshNames.TryGetValue(missingId, out var meshNames))
                        {
                            meshNames = new HashSet<string>();
                            missingTextureToMeshNames.Add(missingId, meshNames);
                        }

                        meshNames.Add(mesh.Name);
                    }
                }

                if (textures != null)
                    foreach (var t in textures)
                        renderedElement.ApplyTexture(t, false);
            }

            // One grouped error is logged after all meshes, instead of one per mesh.
            LogFailedMemeMetaTextures(missingTextureToMeshNames);

            // Task.Yield means the method yields at least once even when no mesh awaited a
            // download.
            await Task.Yield();
        }

        /// <summary>
        /// Example: texture A is missing for meshes M1 and M2, and texture B for M2. The
        /// affected-mesh set holds {M1, M2}, so the header reads "2 unique textures across 2
        /// meshes", followed by one line per texture.
        /// </summary>
        private static void LogFailedMemeMetaTextures(Dictionary<string, HashSet<string>> missingTextureToMeshNames)
        {
            if (missingTextureToMeshNames.Count == 0)
                return;

            var affectedMeshCount = new HashSet<string>(
                                                        missingTextureToMeshNames.Values.SelectMany(meshNames => meshNames));
            var textureWord = missingTextureToMeshNames.Count == 1 ? "texture" : "textures";
            var meshWord = affectedMeshCount.Count == 1 ? "mesh" : "meshes";
            var lines = new List<string>();

            foreach (var pair in missingTextureToMeshNames)
            {
                var affectedMeshWord = pair.Value.Count == 1 ? "mesh" : "meshes";
                lines.Add($"  - Texture '{pair.Key}' referenced by {affectedMeshWord}: {string.Join(", ", pair.Value)}");
            }

            JLogger.LogError(
                JigErrorType.JigLoading,
                $"[MemeMeta] Failed to load {missingTextureToMeshNames.Count} unique {textureWord} across {affectedMeshCount.Count} {meshWord} during model import:\n"
              + string.Join("\n", lines),
                groupingKey: "mememeta-texture-data-not-found");
        }

        /// Logs both sides of the mesh-name match so a load failure reveals the actual mismatch pattern.
        /// Emits a single Debug.Log with the unity transform names and the memeMeta mesh names.
        private static void EmitMemeMetaLookupDiagnostic(MemeMetaFile memeMetaToApply, List<Transform> children)
        {
            // Null transforms are skipped here, unlike in the matching lambdas.
            var unityNames = children.Where(t => t != null).Select(t => t.name.NamePart()).ToList();
            // The first count is names ending in "_i" plus digits. The second is names ending in a
            // dot followed by three or more digits.
            var instancingSuffixed = unityNames.Count(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"_i\d+$"));
            var duplicateSuffixed = unityNames.Count(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"\.\d{3,}$"));

            // Each sample lists at most the first 40 names, one per indented line.
            string Sample(IEnumerable<string> names) => string.Join("\n  ", names.Take(40));

            var memeMetaNames = memeMetaToApply.Asset3DData.Meshes.Select(m => m.GetUnityName()).ToList();

            Debug.Log($"[MemeMeta][diag] unity transforms total={unityNames.Count} "
                    + $"instancing-suffix(_i\\d+)={instancingSuffixed} blender-suffix(.NNN)={duplicateSuffixed}\n"
                    + $"[MemeMeta][diag] unity names sample (post-NamePart, up to {40}):\n  {Sample(unityNames)}\n"
                    + $"[MemeMeta][diag] memeMeta names total={memeMetaNames.Count} sample:\n  {Sample(memeMetaNames)}");
        }

        /// <summary>
        /// Walks the meshes from last to first. Each mesh with a non-empty ParentID is resolved to
        /// its parent MeshData by ID. Both the parent and the child transform are then found by
        /// name, and their JigElements are passed to ElementManager.ParentElement.
        /// </summary>
        private static void LoadMemeMetaParenting(MemeMetaFile memeMetaToApply, List<Transform> children,
                                                  Dictionary<string, Asset3DData.MeshData> meshIdToDataMap)
        {
            if (children.IsNullOrEmpty())
            {
                Debug.LogError("[MemeMeta] No children were found when trying to apply MemeMeta parenting.");
                return;
            }
            if (meshIdToDataMap == null)
            {
                Debug.LogError("[MemeMeta] No mesh data was found when trying to apply MemeMeta parenting.");
                return;
            }

            for (var i = memeMetaToApply.Asset3DData.Meshes.Count - 1; i >= 0; i--)
            {
                var childMeshData = memeMetaToApply.Asset3DData.Meshes[i];
                // An empty ParentID marks a mesh with no parent, and that mesh is left where it
                // is.
                if (childMeshData.ParentID == "")
                    continue;
                if (!meshIdToDataMap.TryGetValue(childMeshData.ParentID, out var parentMeshData))
                {
                    Debug.LogError("ParentID was not present in the MemeMeta data. ParentID was " + childMeshData.ParentID);
                    continue;
                }

                Transform parentTransform = null;
                var foundParent = children.FirstOrDefault(
                                                          t => t.name.NamePart().Replace(" ", "_") == parentMeshData.GetUnityName());
                // Casting to object gives a plain reference test that skips UnityEngine.Object's
                // == override. The child check below uses the override.
                if ((object)foundParent != null)
                    parentTransform = foundParent;
                else
                {
                    Debug.LogError("Child had a ParentID which could not be found. Child was: Name: " + childMeshData.Name + ", Id: " +
                                   childMeshData.MeshID + " ParentID was: Name " + parentMeshData.Name + ", Id: " + childMeshData.ParentID);
                    continue;
                }

                var child = children.FirstOrDefault(
                                                    t => t.name.NamePart().Replace(" ", "_") == childMeshData.GetUnityName());
                if (child == null)
                {
                    Debug.LogError("Tried to set child's parent but child was null. Child name: " + childMeshData.Name);
                    continue;
                }

                var jigElement = child.gameObject.GetComponent<JigElement>();
                // The parent's element comes from the JigElement extension on its GameObject, and
                // the child's element from GetComponent.
                JigSingleton<ElementManager>.Instance.ParentElement(parentTransform.gameObject.JigElement(), jigElement);
            }
        }
    }
}
