/*
 * Captures the state of a loaded model's sub-objects into serializable lists keyed by each
 * sub-object's simple name, and later replays that state onto a freshly loaded model. The
 * constructor calls SaveModelData, which clears every list and then walks the model's sub-mesh
 * UIDs through ElementManager, recording parenting, materials, videos and, for active on-stage
 * elements, pivots, origins, labels, transforms and spin effects. Apply reverses this: it restores
 * each element's per-element data, recenters the inner parent's pivot around the transform step
 * when no pivot data exists, applies legacy scaling, and applies materials, after textures finish
 * loading if there are any. Plain pair classes and category types hold the serialized values.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.Core.Helpers.Utilities;
using QuanoRen.JigElements;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen.Library
{
    using Object = UnityEngine.Object;

    /// <summary>
    /// Only the maps, sub-object data, assets and textures persist, because JigModel is excluded
    /// from serialization. Every map is searched with FirstOrDefault on the sub-mesh name, so when
    /// a name appears twice the first entry wins.
    /// </summary>
    [Serializable]
    public class LibraryModel : LibraryItem
    {
        /// <summary>
        /// Live link to the loaded model. The constructor sets it, and Apply replaces it with the
        /// newly loaded model before any step reads it.
        /// </summary>
        [NonSerialized]
        public JigModel JigModel;

        /// <summary>
        /// Filled for every resolved sub-mesh during saving, whether or not the element is active
        /// or on the current stage.
        /// </summary>
        public List<ChildParentPair> ParentingMap;
        /// <summary>
        /// Rebuilt alone by UpdateLabelData. During Apply, a non-empty map also hides every
        /// non-inner-parent element that has no entry.
        /// </summary>
        public List<SubMeshLabelPair> LabelMap;
        public List<SubMeshPivotPair> PivotMap;
        public List<SubMeshOriginPair> OriginMap;
        public List<SubMeshTransformPair> TransformMap;
        public List<SubMeshEffectsPair> EffectsMap;
        /// <summary>
        /// Keyed by SimpleName through SubObjectData.GetKey. Holds the hidden flag, display name
        /// and material for each sub-object.
        /// </summary>
        public LookupList<string, SubObjectData> SubObjects;
        public JigAssets JigAssets;
        public List<SubMeshMaterialPair> MaterialMap;
        /// <summary>
        /// Filled by SaveTexture with whatever the texture lookup returns. Apply checks its count
        /// to decide whether materials must wait for texture loading.
        /// </summary>
        public List<JigTexture> Textures = new List<JigTexture>();
        /// <summary>
        /// Read only by ConvertOldMaterialData, which adds it to legacy material data when it has a
        /// video UID.
        /// </summary>
        public JigVideoAsset Video;
        public bool IsTrueScale = true;
        
        /// <summary>
        /// With a null model, every list is still created, and SaveModelData only clears them, so
        /// the entry holds no sub-object data.
        /// </summary>
        public LibraryModel(JigModel jigModel)
        {
            JigModel = jigModel;
            
            if (jigModel != null)
            {
                FileName = Path.GetFileName(jigModel.FullFileName);
                // When the URI string contains "http", it is parsed as an absolute Uri and only
                // its path and query are kept, dropping the scheme and host. Any other string is
                // stored unchanged.
                ItemUrl = jigModel.Uri.Contains("http") ? new Uri(jigModel.Uri).PathAndQuery : jigModel.Uri;
                IsTrueScale = jigModel.IsTrueScale;
                // The size is copied only when it is positive, so a zero or negative model size
                // leaves the inherited value in place.
                if (jigModel.OriginalFileSizeInBytes > 0)
                    OriginalFileSizeInBytes = jigModel.OriginalFileSizeInBytes;
            }
            
            // Stores the runtime type's full name, which here is "QuanoRen.Library.LibraryModel".
            ItemType = GetType().ToString();
            SubObjects = new LookupList<string, SubObjectData>();
            ParentingMap = new List<ChildParentPair>();
            PivotMap = new List<SubMeshPivotPair>();
            OriginMap = new List<SubMeshOriginPair>();
            LabelMap = new List<SubMeshLabelPair>();
            MaterialMap = new List<SubMeshMaterialPair>();
            TransformMap = new List<SubMeshTransformPair>();
            EffectsMap = new List<SubMeshEffectsPair>();
            Textures = new List<JigTexture>();
            JigAssets = new JigAssets();
            // Must come after all the lists are created, because SaveModelData starts by clearing
            // each of them.
            SaveModelData();
        }
        
        /// <summary>
        /// Empties every captured collection but keeps the JigAssets object itself, clearing only
        /// its video and sound lists. Textures is the one list guarded against null.
        /// </summary>
        private void ClearAllModelData()
        {
            SubObjects.Clear();
            ParentingMap.Clear();
            PivotMap.Clear();
            OriginMap.Clear();
            LabelMap.Clear();
            MaterialMap.Clear();
            TransformMap.Clear();
            EffectsMap.Clear();
            Textures?.Clear();
            JigAssets.Videos.Clear();
            JigAssets.Sounds.Clear();
        }

        /// <summary>
        /// Rebuilds the snapshot from the current scene, so calling it again replaces the earlier
        /// data rather than appending to it.
        /// </summary>
        private void SaveModelData()
        {
            ClearAllModelData();

            if (JigModel == null) return;

            foreach (string UID in JigModel.SubMeshes.Select(s => s.UID))
            {
                var element = ElementManager.Instance.GetElementForUID(UID);
                var jigElement = element.JigElement();
                if (jigElement == null)
                    continue;

                var subObjectData = new SubObjectData(jigElement.SimpleName, jigElement.JigMesh?.DisplayName, jigElement.ElementType);
                // The indexer overwrites, so two sub-meshes with the same simple name leave only
                // the later one's data.
                SubObjects[jigElement.SimpleName] = subObjectData;
                subObjectData.Hidden = jigElement.IsHiddenSelf;
                
                // Parenting, material and video data are recorded before the stage check, so they
                // are kept even for inactive or off-stage elements.
                AddParentingData(jigElement);
                AddMaterialData(jigElement, subObjectData);
                AddVideoAssets(jigElement);

                // Pivot, origin, label, transform and effects data are recorded only for elements
                // registered in the current stage and active in the hierarchy. A deactivated
                // element contributes none of these.
                if (!StageManager.Instance.CurrentStage.Elements.ContainsKey(element) || !element.activeInHierarchy) continue;
                
                AddPivotData(jigElement);
                AddOriginData(jigElement);
                AddLabelData(jigElement);
                AddTransformData(jigElement);
                AddEffectsData(jigElement);
            }

            // Runs once after the loop and reads the model's own texture list, not the elements'
            // textures.
            SaveTexture();
        }

        /// <summary>
        /// OnImportComplete is invoked on every exit path: a null model, a missing inner parent, or
        /// after materials are applied, whether immediately or after texture loading.
        /// </summary>
        public void Apply(JigModel model, Action OnImportComplete)
        {
            if (model == null)
            {
                Debug.LogError("Apply() failed: JigModel is null.");
                OnImportComplete?.Invoke();
                return;
            }
            
            LoadingIndicatorCanvasController.SetLoadingIndicatorText("LibraryModelDownloadIndicator",
                "Adding some nice colors...");

            JigModel = model;
            
            // Each flag is computed once from the stored data. An empty or null map skips its step
            // entirely. For example, a missing pivot map triggers the barycenter recentering
            // further down.
            bool hasParentingMap  = !ParentingMap.IsNullOrEmpty();
            bool hasPivotMap  = !PivotMap.IsNullOrEmpty();
            bool hasLabelMap = !LabelMap.IsNullOrEmpty();
            bool hasTransformMap = !TransformMap.IsNullOrEmpty();
            bool hasEffectsMap = !EffectsMap.IsNullOrEmpty();

            // This is a deferred LINQ query, so each later foreach and FirstOrDefault re-runs the
            // UID lookups against the scene as it is at that moment, after parenting has changed.
            var elements = model.SubMeshes.Select(x => ElementManager.Instance.GetElementForUID(x.UID))
                .Where(go => go != null).Select(go => go.JigElement()).Where(jigElement => jigElement != null);
            
            foreach (var element in elements)
            {
                SubObjectData data;

                // A sub-object with no saved entry gets one built from its current state, so the
                // display name, visibility and material steps always have data to work with.
                if (!SubObjects.TryGetValue(element.SimpleName, out data))
                {
                    data = new SubObjectData(element.SimpleName, element.JigMesh?.DisplayName, element.ElementType);
                    SubObjects[data.GetKey()] = data;
                }

                if (element.JigMesh != null)
                {
                    element.JigMesh.DisplayName = data.DisplayName;
                }

                if (hasParentingMap)
                {
                    ApplyParentingData(element);
                }

                // Entries older than "11.0" keep materials in MaterialMap. These are converted
                // into data.Material here, before ApplyMaterialData reads it at the end.
                if (JigUtilities.CompareVersion(EntryVersion, "11.0") < 0)
                {
                    ConvertOldMaterialData(element, data);
                }
                
                // When labels were saved, an element without a label entry is marked hidden. This
                // is written into the sub-object data, so it persists, not just applied for this
                // load.
                if (hasLabelMap)
                {
                    bool hide = ShouldHideElement(element);
                
                    if (hide)
                    {
                        data.Hidden = true;
                    }
                }
                
                if (!data.Hidden)
                {
                    element.Show(true);
                }
                else
                {
                    element.Hide(true);
                }

                // Runs regardless of the flags. ApplyOriginData itself falls back to the mesh
                // center when no origin entry exists.
                ApplyOriginData(element);

                if (hasPivotMap)
                {
                    ApplyPivotData(element);
                }
                
                if (hasLabelMap)
                {
                    ApplyLabelData(element);
                }

                ApplyVideoAsset(element, data);
                
                if (hasEffectsMap)
                {
                    ApplyEffects(element);
                }
            }

            // The first element reporting IsInnerParent anchors the pivot and scale steps. Without
            // one, the method returns early and materials are never applied.
            var innerParent = elements.FirstOrDefault(e => e.IsInnerParent());
            if (innerParent == null)
            {
                Debug.LogError("InnerParent was null in LibraryModely.Apply().");
                OnImportComplete?.Invoke();
                return;
            }

            // With no saved pivots, the inner parent's pivot is moved to its children's barycenter
            // before transforms are applied. After transforms, it is set again from a freshly
            // computed barycenter converted to local space.
            if (!hasPivotMap)
            {                
                var baryCenter = ElementManager.Instance.GetChildrenBaryCenter(innerParent.gameObject);
                
                if (innerParent is RenderedElement thisRenderedElement)
                    thisRenderedElement.ModifyPivot(baryCenter, Quaternion.identity);   //Center pivot
            }

            if (hasTransformMap)
            {
                foreach (var e in elements)
                {
                    ApplyTransformData(e);
                }
            }

            if (!hasPivotMap)
            {
                var baryCenter = ElementManager.Instance.GetChildrenBaryCenter(innerParent.gameObject);
                
                if (innerParent is RenderedElement thisRenderedElement)
                    thisRenderedElement.ModifyPivot(innerParent.transform.InverseTransformPoint(baryCenter), Quaternion.identity, false);   //Restore to bary-centric position
            }

            // Only entries older than "5.0" that carry no transform data are rescaled. The scale
            // passed is the inner parent's current local scale multiplied by
            // GlobalSettings.LegacyGlobalScale, around Vector3.zero.
            if (!hasTransformMap)
            {
                if (JigUtilities.CompareVersion(EntryVersion, "5.0") < 0)
                {
                    innerParent.transform.ScaleAround(Vector3.zero, innerParent.transform.localScale * GlobalSettings.LegacyGlobalScale);
                }
            }

            // The texture-loading coroutine runs on the GameManager singleton. Materials are
            // applied inside its callback, so they are set only after the wait in ApplyTextures
            // ends.
            if (Textures.Count > 0)
            {
                JigSingleton<GameManager>.Instance.StartCoroutine(ApplyTextures(()=>
                {
                    foreach (var e in elements)
                    {
                        ApplyMaterialData(e);
                    }

                    OnImportComplete?.Invoke();
                }));
            }
            else
            {
                foreach (var e in elements)
                {
                    ApplyMaterialData(e);
                }
                
                OnImportComplete?.Invoke();
            }
        }

        /// <summary>
        /// An inner parent is never hidden. Any other element is hidden when no label entry names
        /// it. For example, with only "Wheel" labelled, "Door" returns true.
        /// </summary>
        private bool ShouldHideElement(JigElement element)
        {
            if (element.IsInnerParent()) return false;
            return LabelMap.FirstOrDefault(e => e.SubMeshName == element.SimpleName) == null;
        }

        /// <summary>
        /// Builds a StageMaterialData from a legacy MaterialMap entry. Every non-null stored
        /// texture and the stored video are appended to each converted sub-mesh, not matched per
        /// sub-mesh.
        /// </summary>
        private void ConvertOldMaterialData(JigElement jigElement, SubObjectData data)
        {
            if (jigElement.IsInnerParent() || data == null) return;
            var pair = MaterialMap.FirstOrDefault(e => e.SubMeshName == jigElement.SimpleName);
            if (pair == null) return;
            var materialMaps = new List<MaterialProperty>
            {
                new MaterialProperty("_Color", ShaderPropertyType.Color, pair.Color),
                new MaterialProperty("_EmissionColor", ShaderPropertyType.Color, pair.Emissive),
                new MaterialProperty("_Glossiness", ShaderPropertyType.Float, pair.Roughness),
                new MaterialProperty("_Metallic", ShaderPropertyType.Float, pair.Metallic),
                new MaterialProperty("_OcclusionStrength", ShaderPropertyType.Float, pair.Occlusion),
            };
            // The bump scale and UV scroll speeds are added only for entries at version "4.0" or
            // later. Earlier entries get just the five base properties.
            if (JigUtilities.CompareVersion(EntryVersion, "4.0") >= 0)
            {
                materialMaps.AddRange(new List<MaterialProperty>
                {
                    new MaterialProperty("_BumpScale", ShaderPropertyType.Float, pair.Normal),
                    new MaterialProperty("_ScrollXSpeed", ShaderPropertyType.Float, pair.UVScrollXSpeed),
                    new MaterialProperty("_ScrollYSpeed", ShaderPropertyType.Float, pair.UVScrollYSpeed),
                });
            }
            
            foreach (var texture in Textures)
            {
                if (texture != null)
                {
                    var materialMap = new MaterialProperty(texture);
                    materialMaps.Add(materialMap);
                }
            }

            if (!string.IsNullOrEmpty(Video?.VideoUID))
            {
                var materialMap = new MaterialProperty(Video);
                materialMaps.Add(materialMap);
            }

            data.Material = new StageMaterialData(pair.MaterialId, materialMaps);
        }

        /// <summary>
        /// Copies this entry's video asset into the global jig asset list when a rendered element's
        /// material references a video UID not yet registered there. If the UID is in neither list,
        /// nothing happens.
        /// </summary>
        private void ApplyVideoAsset(JigElement element, SubObjectData data)
        {
            if (element is not RenderedElement) return;
            
            if (data?.Material != null && data.Material.TryGetVideo(out var video))
            {
                if (!string.IsNullOrEmpty(video.VideoUID))
                {
                    // Checking the global list first prevents adding the same video UID twice when
                    // several elements share it.
                    if (JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos.FirstOrDefault(e => e.UID == video?.VideoUID) == null)
                    {
                        var videoAsset = JigAssets.Videos.FirstOrDefault(x => x.UID == video?.VideoUID);
                        if (videoAsset != null)
                        {
                            JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos.Add(videoAsset);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Starts spinning with the first saved axis and speed for this name. Elements without an
        /// entry are left untouched.
        /// </summary>
        private void ApplyEffects(JigElement element)
        {
            var effectPair = EffectsMap.FirstOrDefault(e => e.SubMeshName == element.SimpleName);
            if (effectPair != null)
            {
                element.StartSpinning(effectPair.AutoSpinAxis, effectPair.AutoSpinSpeed);
            }
        }
        
        /// <summary>
        /// Runs after all parenting and pivot steps, so the saved local position, rotation and
        /// scale are interpreted relative to the restored parent.
        /// </summary>
        private void ApplyTransformData(JigElement element)
        {
            if (element == null) return;
            var pair = TransformMap.FirstOrDefault(e => e.SubMeshName == element.SimpleName);
            if (pair == null) return;
            var transformData = pair.SubMeshTransform;
            element.transform.SetLocalPositionAndRotation(transformData.Position, transformData.Rotation);
            element.transform.localScale = transformData.Scale;
        }

        /// <summary>
        /// Reparents to the saved parent, looked up by simple name within this model's UID. If that
        /// fails, it falls back to the element's inner parent, or to the scene's root parent when
        /// there is none.
        /// </summary>
        private void ApplyParentingData(JigElement element)
        {
            var pair = ParentingMap.FirstOrDefault(e => e.ChildName == element.SimpleName);
            if (pair != null)
            {
                var parent = ElementManager.Instance.GetElementForSimpleName(pair.ParentName, JigModel?.UID);
                if (parent == null)
                {
                    parent = element.InnerParent == null
                        ? JigSingleton<GameManager>.Instance.RootParent
                        : element.InnerParent;
                }
                element.SetParentElement(parent);
            }
        }

        /// <summary>
        /// Skipped for the inner parent and for GLB models. Otherwise, the origin source is chosen
        /// in order: the model's import metadata, then the saved origin pair, then the mesh center
        /// with identity rotation. The result is then pushed to the element.
        /// </summary>
        private void ApplyOriginData(JigElement element)
        {
            if (element.IsInnerParent()) return;
            
            var pair = OriginMap.FirstOrDefault(e => e.SubMeshName == element.SimpleName);
            var jigMesh = element.JigMesh;
            var jigModel = element.JigModel;

            if (jigModel is not { Format: ModelFileFormat.GLB })
            {
                if (jigModel.MemeMetaToApplyOnImport != null)
                {
                    jigMesh.SetOriginData(jigModel.MemeMetaToApplyOnImport);
                }
                else if (pair != null)
                {
                    jigMesh.SetOriginData(pair.Origin.Position, pair.Origin.Rotation);
                }
                else
                {
                    var baryCenter = element.GetMeshCenter();
                    jigMesh.SetOriginData(baryCenter, Quaternion.identity);
                }
                
                element.SetOrigin(jigMesh.Origin, true);
            }
        }

        /// <summary>
        /// Applies the saved pivot position and rotation only when an entry for this name exists.
        /// </summary>
        private void ApplyPivotData(JigElement element)
        {
            var pair = PivotMap.FirstOrDefault(e => e.SubMeshName == element.SimpleName);
            if (pair == null) return;
            
            element.ModifyPivot(pair.Pivot.Position, pair.Pivot.Rotation);
        }

        /// <summary>
        /// Restores the saved label text as the element's current stage description. Elements
        /// without an entry keep theirs.
        /// </summary>
        private void ApplyLabelData(JigElement element)
        {
            var pair = LabelMap.FirstOrDefault(e => e.SubMeshName == element.SimpleName);
            if (pair != null)
            {
                element.CurrentStageDescription = pair.Label;
            }
        }

        /// <summary>
        /// Only rendered elements other than the inner parent with a SubObjects entry receive
        /// material data. Others keep their current materials.
        /// </summary>
        private void ApplyMaterialData(JigElement jigElement)
        {
            if (jigElement is not RenderedElement renderedElement)
                return;

            if (jigElement.IsInnerParent())
                return;
            
            if (SubObjects.TryGetValue(jigElement.SimpleName, out var data))
            {
                renderedElement.ApplyMaterialData(data.Material);
            }
        }

        /// <summary>
        /// Registers each non-null texture in the shared model data once per UID, then loads it by
        /// one of three paths, yielding a frame between textures. It finally waits for the shared
        /// texture list to report every texture loaded.
        /// </summary>
        private IEnumerator ApplyTextures(Action OnImportComplete)
        {
            var errorDisplayed = false;
            foreach (var texture in Textures)
            {
                if (texture == null)
                    continue;

                if (!DataManager.JigModelData.Textures.Any(t => t.UID == texture.UID))
                {
                    DataManager.JigModelData.Textures.Add(texture);
                }
                
                if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
                {
                    // In the offline demo, the texture comes from bundled resources, and its file
                    // name extension becomes ".png", so "wood.jpg" becomes "wood.png". It is
                    // marked done before the loader runs.
                    texture.UnityTexture = FileIOCore.LoadLibraryModelTextureFromResource(this, texture.Uri);
                    texture.FileName = Path.ChangeExtension(texture.FileName, ".png");
                    texture.DoneLoading = true;
                    TextureLoader.LoadJigTexture(texture);
                }
                else if (texture.Uri.IsNullOrEmpty())
                {
                    // The alert, the log entry and the 1x1 placeholder texture are produced only
                    // for the first texture with an empty URI. Later ones are just marked done, so
                    // the wait can still finish.
                    if (!errorDisplayed)
                    {
                        AlertManager.ShowNativeAlert("Oops!", "One of your textures could not load properly.");
                        JLogger.LogError(JigErrorType.JigLoading, "Couldn't load texture " + texture.FileName + " because URI was empty/null.");
                        texture.UnityTexture = new Texture2D(1, 1);
                        errorDisplayed = true;
                    }
                    
                    texture.DoneLoading = true;
                }
                else
                {
                    // Downloads are started as separate coroutines and are not awaited here.
                    // Completion is detected by the DoneLoading wait below.
                    JigSingleton<GameManager>.Instance.StartCoroutine(FileIOCore.GetTextureFromUrl(texture, texture.Uri, Id));
                }

                yield return null;
            }

            // The condition covers every texture in the shared list, not only this model's. A
            // pending texture added elsewhere also delays the callback.
            yield return new WaitUntil(() => { return !JigSingleton<DataManager>.Instance.JigData.JigModelData.Textures.Any(t => !t.DoneLoading); });
            OnImportComplete?.Invoke();
        }
        
        /// <summary>
        /// Records the element's video asset into this entry's JigAssets, skipping UIDs already
        /// present, so shared videos are stored once.
        /// </summary>
        private void AddVideoAssets(JigElement jigElement)
        {
            if (!jigElement.HasVideo) return;
            var jigAsset = jigElement.Video.GetJigAsset();

            if (jigAsset != null)
            {
                if (JigAssets != null && !JigAssets.Videos.Any(x => x.UID == jigAsset.UID))
                {
                    JigAssets.Videos.Add(jigAsset);
                }
            }
        }

        /// <summary>
        /// Elements directly under the scene root record the root GameObject's name. All others
        /// record their parent's JigElement simple name.
        /// </summary>
        private void AddParentingData(JigElement jigElement)
        {
            ChildParentPair pair = new ChildParentPair();
            pair.ChildName = jigElement.SimpleName;
            if (jigElement.ParentObject == JigSingleton<GameManager>.Instance.RootParent)
                pair.ParentName = JigSingleton<GameManager>.Instance.RootParent.name;
            else
                pair.ParentName = jigElement.ParentObject.GetComponent<JigElement>().SimpleName;

            ParentingMap.Add(pair);
        }

        /// <summary>
        /// Rebuilds only LabelMap from the current description panels. Unlike SaveModelData, it
        /// does not filter by stage membership or active state.
        /// </summary>
        public void UpdateLabelData()
        {
            LabelMap.Clear();
            
            if (JigModel == null)
                return;
            
            foreach (var UID in JigModel.SubMeshes.Select(s => s.UID))
            {
                var element = ElementManager.Instance.GetElementForUID(UID);
                var jigElement = element.JigElement();
                if (jigElement == null)
                    continue;

                AddLabelData(jigElement);
            }
        }
        
        /// <summary>
        /// Nothing is recorded when the element has no mesh or its mesh has no pivot, so
        /// ApplyPivotData will skip that name.
        /// </summary>
        private void AddPivotData(JigElement jigElement)
        {
            if (jigElement == null || jigElement.JigMesh?.Pivot == null)
                return;
            
            PivotMap.Add(new SubMeshPivotPair
            {
                SubMeshName = jigElement.SimpleName,
                Pivot = jigElement.JigMesh.Pivot,
            });
        }

        private void AddOriginData(JigElement jigElement)
        {
            if (jigElement == null || jigElement.JigMesh?.Origin == null)
                return;
            
            OriginMap.Add(new SubMeshOriginPair
            {
                SubMeshName = jigElement.SimpleName,
                Origin = jigElement.JigMesh.Origin,
            });
        }

        /// <summary>
        /// Only elements with a description panel get an entry. During Apply, all others are then
        /// hidden by ShouldHideElement.
        /// </summary>
        private void AddLabelData(JigElement jigElement)
        {
            if (jigElement.DescriptionPanelController)
            {
                LabelMap.Add(new SubMeshLabelPair
                {
                    SubMeshName = jigElement.SimpleName,
                    Label = jigElement.DescriptionPanelController.Label.text,
                });
            }
        }

        /// <summary>
        /// Rendered, non-inner-parent elements store their current material data in the sub-object
        /// entry. Other elements keep whatever Material the entry already had.
        /// </summary>
        private void AddMaterialData(JigElement jigElement, SubObjectData data)
        {
            if (jigElement is not RenderedElement renderedElement) return;
            if (jigElement.IsInnerParent()) return;
            if (data == null) return;
            data.Material = renderedElement.GetMaterialData();
        }

        /// <summary>
        /// Captures local values, matching how ApplyTransformData writes them back after parenting
        /// is restored.
        /// </summary>
        private void AddTransformData(JigElement jigElement)
        {
            var pos = jigElement.transform.localPosition;
            var rot = jigElement.transform.localRotation;
            var scale = jigElement.transform.localScale;
            var transformData = new SubObjectTransformData() { Position = pos, Rotation = rot, Scale = scale };
            
            TransformMap.Add(new SubMeshTransformPair
            {
                SubMeshName = jigElement.SimpleName,
                SubMeshTransform = transformData
            });
        }
        
        /// <summary>
        /// Only spinning elements get an entry, so ApplyEffects starts spinning only for these
        /// names.
        /// </summary>
        private void AddEffectsData(JigElement jigElement)
        {
            if (jigElement.IsSpinning)
            {
                EffectsMap.Add(new SubMeshEffectsPair
                    {
                        SubMeshName = jigElement.SimpleName, 
                        AutoSpinAxis = jigElement.SpinAxis, 
                        AutoSpinSpeed = jigElement.SpinSpeed
                        
                    });
            }
        }

        /// <summary>
        /// Appends one lookup result per texture id of the model. Null results are tolerated later,
        /// because texture loading, legacy conversion and size summing all skip nulls.
        /// </summary>
        private void SaveTexture()
        {
            if (JigModel != null && JigModel.Textures.Count > 0)
            {
                foreach (var item in JigModel.Textures)
                    Textures.Add(JigSingleton<DataManager>.Instance.JigData.JigModelData.Texture(item));
            }
        }

        /// <summary>
        /// Adds each stored texture's original size to the model's own size. For example, 1000
        /// bytes plus textures of 200 and 300 gives 1500. A null texture is logged and adds
        /// nothing.
        /// </summary>
        public long GetLibraryModelSizeInBytes()
        {
            // start with the 3d model size
            long totalByteSize = OriginalFileSizeInBytes;

            // add the sizes of the textures onto the sum as well
            if (Textures is not null)
            {
                foreach (JigTexture jigTexture in Textures)
                {
                    if (jigTexture != null)
                    {
                        totalByteSize += jigTexture.OriginalFileSizeInBytes;
                    }
                    else
                    {
                        Debug.LogError($"Null texture in {FileName}[{Id}] LibraryModel");
                    }
                }
            }

            return totalByteSize;
        }

        /// <summary>
        /// Per-sub-object record kept in SubObjects. GetKey returns SubObjectName, which is the key
        /// LookupList uses.
        /// </summary>
        [Serializable]
        public class SubObjectData : IHasKey<string>
        {
            public string SubObjectName;
            public string DisplayName;
            public JigElementType Type;
            public bool Hidden;
            public StageMaterialData Material;

            public string GetKey()
            {
                return SubObjectName;
            }

            public SubObjectData(string name, string displayName, JigElementType type)
            {
                SubObjectName = name;
                Type = type;
                DisplayName = displayName;
            }
        }
    }

    [Serializable]
    public class ChildParentPair
    {
        public string ChildName;
        public string ParentName;
    }

    [Serializable]
    public class SubMeshPivotPair
    {
        public string SubMeshName;
        public Pivot Pivot;
    }

    [Serializable]
    public class SubMeshOriginPair
    {
        public string SubMeshName;
        public Origin Origin;
    }

    [Serializable]
    public class SubMeshColorPair
    {
        public string SubMeshName;
        public Color Color;
    }

    [Serializable]
    public class SubMeshLabelPair
    {
        public string SubMeshName;
        public string Label;
    }

    [Serializable]
    public class SubMeshOldMaterialPair
    {
        public string SubMeshName;
        public int MaterialId;
    }
    
    [Serializable]
    public class SubMeshTransformPair
    {
        public string SubMeshName;
        public SubObjectTransformData SubMeshTransform;
    }
    
    [Serializable]
    public class SubMeshEffectsPair
    {
        public string SubMeshName;
        public Vector3 AutoSpinAxis;
        public float AutoSpinSpeed;
    }

    /// <summary>
    /// Legacy material fields turned into shader properties by ConvertOldMaterialData. For example,
    /// Roughness is written to "_Glossiness" and Normal to "_BumpScale".
    /// </summary>
    [Serializable]
    public class SubMeshMaterialPair
    {
        public string SubMeshName;
        public int MaterialId;
        public Color Color;
        public Color Emissive;
        public float Roughness;
        public float Metallic;
        public float Occlusion;
        public float Normal;
        public float UVScrollXSpeed;
        public float UVScrollYSpeed;
    }

    /// <summary>
    /// Category list plus display order. Category returns the first entry with the given id, or
    /// null when none matches.
    /// </summary>
    [Serializable]
    public class ModelCategories
    {
        public const int SAMPLE_CAD_CATEGORY_INDEX = 2;
        public const int ALL_CATEGORIES_INDEX = 0;
        public const int NO_CATEGORY_ID = -1;

        public List<ModelCategory> Categories = new List<ModelCategory>();
        public List<int> CategoryOrder = new List<int>();

        public int TestCategoryIndex = 9999;
        /// <summary>
        /// Static and writable, so changing it affects every instance. It starts equal to
        /// SAMPLE_CAD_CATEGORY_INDEX, which is 2.
        /// </summary>
        public static int DEFAULT_CATEGORY_INDEX = SAMPLE_CAD_CATEGORY_INDEX;

        public ModelCategory Category(int categoryId)
        {
            return Categories.FirstOrDefault(c => c.CategoryId == categoryId);
        }
    }
    
    
    [Serializable]
    public class ModelCategory
    {
        public int CategoryId;
        public string DisplayName;
        public int CategoryOrder;
        public int StateId;
        public string StateName;

        const string _activeState = "Active";
        const string _deprecatedState = "Deprecated";
        const string _hiddenState = "Hidden";

        /// <summary>
        /// Each state check is an exact, case-sensitive comparison with one constant. StateName
        /// must be non-null, since Equals is called on it.
        /// </summary>
        public bool IsActive => StateName.Equals(_activeState);
        public bool IsDeprecated => StateName.Equals(_deprecatedState);
        public bool IsHidden => StateName.Equals(_hiddenState);
    }
}
