/*
 * Recolours a jig's model elements and animates one float material property per element as the
 * stage changes. On load, each configured material goes onto every element whose model file name
 * without extension is listed, and is registered with MaterialManager; the first element per name
 * is kept so stage entries can reference it, then the stage is set to 0. Each stage change tweens
 * the current stage's entries from OriginalValue to Value, reverses the next stage's entries on a
 * one-step-down move, and finishes the remaining running tweens. Unloading kills tweens and
 * unregisters the materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;

namespace QuanoRen.Core.Behaviours.Fennovik
{
    /// <summary>
    /// Pairs a material and its fade variant with the model names, file names without extension,
    /// that ApplyMaterials assigns it to.
    /// </summary>
    [Serializable]
    public class OraMaterial
    {
        [SerializeField] public Material Material;

        public Material FadeMaterial;

        [SerializeField]
        public List<string> ModelNames;
    }
    
    [Serializable]
    public class OraStageData
    {
        public int StageIndex;
        public List<OraElementStageData> StageData;
    }

    /// <summary>
    /// One element's animated property within a stage: ModelName is resolved to Element at load,
    /// the In curve and duration drive the tween to Value, and the Out pair drives the tween back
    /// to OriginalValue.
    /// </summary>
    [Serializable]
    public class OraElementStageData
    {
        public GameObject Element;

        public string ModelName;

        public string Property;

        public float OriginalValue;

        public float Value;

        public AnimationCurve InCurve;

        public float InDuration;

        public AnimationCurve OutCurve;

        public float OutDuration;
    }
    
    public class Ora1Behaviour : BehaviourBase
    {
        [Header("Behaviour settings")]
        [SerializeField] private List<OraMaterial> _materials;
        [SerializeField] private List<OraStageData> _stageData;

        /// <summary>
        /// Model name to the first element found for it during ApplyMaterials; later elements with
        /// the same name are not stored.
        /// </summary>
        private Dictionary<string, GameObject> _elementsMap;
        /// <summary>
        /// At most one live tween per element; a new tween replaces the old one after it is killed
        /// or completed.
        /// </summary>
        private Dictionary<GameObject, Tweener> _tweens;
        /// <summary>
        /// Stage index at the end of the previous SetStage, used to tell a backward step from a
        /// forward one.
        /// </summary>
        private int _previousStageIndex;
        
        
        private void Awake()
        {
            _elementsMap = new Dictionary<string, GameObject>();
            _tweens = new Dictionary<GameObject, Tweener>();
        }

        private IEnumerable<JigElement> FindElementForModelName(string modelName)
        {
            // Backslashes become slashes before the file name is taken, so a FullFileName such as
            // parts\hull.obj matches the name hull.
            var models = DataManager.Models.Where(m => Path.GetFileNameWithoutExtension(m.FullFileName.Replace("\\", "/")) == modelName);

            if (models == null)
                return null;

            return ElementManager.Instance.JigElements.Where(e => models.Any(m => m.UID == e.ModelUID));
        }

        private void AssignElementsToStageData()
        {
            foreach (var stageData in _stageData)
            {
                foreach (var elementStageData in stageData.StageData)
                {
                    if (_elementsMap.ContainsKey(elementStageData.ModelName))
                        elementStageData.Element = _elementsMap[elementStageData.ModelName];
                }
            }
        }

        private void ApplyMaterials()
        {
            foreach (var material in _materials)
            {
                foreach (var modelName in  material.ModelNames)
                {
                    var elements = FindElementForModelName(modelName);

                    if (elements != null)
                    {
                        foreach (var element in elements)
                        {
                            element.GetComponent<Renderer>().material = material.Material;

                            if (!_elementsMap.ContainsKey(modelName))
                            {
                                _elementsMap.Add(modelName, element.gameObject);
                            }
                            
                            // Runs once per element, but the Contains checks in AddMaterials
                            // register each material only once.
                            AddMaterials(material);

                            // The ID is the material's index in MaterialManager's list, which
                            // AddMaterials has just ensured contains it.
                            element.GetComponent<JigElement>().CurrentMaterialID =
                                MaterialManager.Instance.Materials.IndexOf(material.Material);
                        }
                    }
                }
            }
        }

        private void AddMaterials(OraMaterial material)
        {
            if (!MaterialManager.Instance.Materials.Contains(material.Material))
            {
                MaterialManager.Instance.Materials.Add(material.Material);
            }
            
            if (!MaterialManager.Instance.FadeMaterials.Contains(material.FadeMaterial))
            {
                MaterialManager.Instance.FadeMaterials.Add(material.FadeMaterial);
            }
        }
        
        /// <summary>
        /// Unregisters every configured material and fade material, whether or not any element
        /// received it.
        /// </summary>
        private void ClearMaterials()
        {
            foreach (var material in _materials)
            {
                if (MaterialManager.Instance.Materials.Contains(material.Material))
                {
                    MaterialManager.Instance.Materials.Remove(material.Material);
                }
                
                if (MaterialManager.Instance.FadeMaterials.Contains(material.FadeMaterial))
                {
                    MaterialManager.Instance.FadeMaterials.Remove(material.FadeMaterial);
                }
            }
        }

        private void ClearTweens()
        {
            foreach (var tween in _tweens.Values)
            {
                tween.Kill();
            }

            _tweens.Clear();
        }

        /// <summary>
        /// Example with stages 1 and 2 both animating element E: moving 1 to 2 restarts E from
        /// stage 2's OriginalValue toward its Value; moving 2 to 1 restarts E from stage 1's
        /// OriginalValue, because the stage 2 entry is skipped while E belongs to the current
        /// stage.
        /// </summary>
        private void SetStage()
        {
            foreach (var stageData in _stageData)
            {
                if (StageManager.Instance.CurrentStageIndex == stageData.StageIndex)
                {
                    foreach (var elementStageData in stageData.StageData)
                    {
                        // The value is reset to OriginalValue before tweening, so entering a stage
                        // always animates from its start value and not from wherever the element
                        // was left.
                        elementStageData.Element.GetComponent<Renderer>().material.SetFloat(elementStageData.Property, elementStageData.OriginalValue);

                        if (_tweens.ContainsKey(elementStageData.Element))
                        {
                            _tweens[elementStageData.Element].Kill();
                            _tweens.Remove(elementStageData.Element);
                        }
                        
                        var tween = elementStageData.Element.GetComponent<Renderer>().material
                            .DOFloat(elementStageData.Value, elementStageData.Property,
                                elementStageData.InDuration).SetEase(elementStageData.InCurve);

                        if (!_tweens.ContainsKey(elementStageData.Element))
                        {
                            _tweens.Add(elementStageData.Element, tween);
                        }
                    }
                }
                else
                {
                    foreach (var elementStageData in stageData.StageData)
                    {
                        // An element that the current stage also animates is left to that stage's
                        // entry, so another stage never overrides it.
                        if (!_stageData.Any(s => s.StageIndex == StageManager.Instance.CurrentStageIndex && s.StageData.Any(sd => sd.Element == elementStageData.Element)))
                        {
                            // Reverse tweens run only when stepping down to the stage just before
                            // this one: going from 3 to 2 reverses stage 3's entries, while a jump
                            // from 3 to 1 reverses stage 2's and only completes stage 3's, and
                            // forward steps take the else branch.
                            if (StageManager.Instance.CurrentStageIndex == stageData.StageIndex - 1 && StageManager.Instance.CurrentStageIndex < _previousStageIndex)
                            {
                                if (_tweens.ContainsKey(elementStageData.Element))
                                {
                                    _tweens[elementStageData.Element].Kill();
                                    _tweens.Remove(elementStageData.Element);
                                }

                                var tween = elementStageData.Element.GetComponent<Renderer>().material
                                    .DOFloat(elementStageData.OriginalValue,
                                        elementStageData.Property, elementStageData.OutDuration)
                                    .SetEase(elementStageData.OutCurve);

                                if (!_tweens.ContainsKey(elementStageData.Element))
                                {
                                    _tweens.Add(elementStageData.Element, tween);
                                }
                            }
                            else
                            {
                                // Complete jumps a running tween to its end value before dropping
                                // it; an element without a stored tween keeps its current value.
                                if (_tweens.ContainsKey(elementStageData.Element))
                                {
                                    _tweens[elementStageData.Element].Complete();
                                    _tweens.Remove(elementStageData.Element);
                                }
                            }
                        }
                    }
                }
            }
            _previousStageIndex = StageManager.Instance.CurrentStageIndex;
        }
        
        /// <summary>
        /// ApplyMaterials must run first because it fills _elementsMap, which
        /// AssignElementsToStageData reads.
        /// </summary>
        public override void OnJigLoaded()
        {
            ApplyMaterials();
            AssignElementsToStageData();
            
            StageManager.Instance.SetCurrentStage(0);
        }

        public override void OnUnloadingJig()
        {
            ClearMaterials();
            ClearTweens();
            _elementsMap.Clear();
        }

        public override void OnEnteredAR()
        {
        }

        public override void OnLeftAR()
        {
        }

        public override void OnJigPlaced()
        {
        }

        public override void OnRequestedReposition()
        {
        }

        public override void OnJigRepositioned()
        {
        }

        public override void OnElementTapped(string elementTargetName)
        {
        }

        public override void OnStageChanged(int targetStageIndex)
        {
            // SetStage reads the index from StageManager; targetStageIndex is only logged.
            Debug.Log($"Target step: {targetStageIndex}");
            SetStage();
        }
    }
}
