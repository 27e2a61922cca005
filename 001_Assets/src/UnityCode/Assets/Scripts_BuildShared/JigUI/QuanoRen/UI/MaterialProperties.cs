/*
 * Builds and backs the UI controls that edit one shader property across one or more rendered
 * elements. A static factory picks a concrete subclass from the property's shader type. Subclasses
 * call InitialiseUI to fetch their header and cell prefabs from the material properties panel. The
 * TryGet helpers read the current value from the first bound element. While that element's
 * material is tweening, floats and colours come from the element's stored data for the current
 * stage rather than from the animating material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Core;
using QuanoRen.Extensions;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen
{
    /// <summary>
    /// Subclasses supply the spawned-UI wiring and equality. The element list starts with the
    /// element given at construction.
    /// </summary>
    public abstract class MaterialPropertyControl
    {
        public delegate object OnGetValue();

        #region Properties

        public MaterialProperty MaterialProperty;
        public bool IsMismatched = false;

        public GameObject CellPrefab;
        public List<GameObject> LayoutHeaderPrefabs;

        public OnGetValue GetValue;

        /// <summary>
        /// The first entry is the only one the TryGet reads look at; later entries are added
        /// through AddJigElementToControl.
        /// </summary>
        protected List<RenderedElement> _jigElements = new List<RenderedElement>();
        public virtual List<RenderedElement> JigElements { get { return _jigElements; } }

        /// <summary>
        /// Yields null instead of throwing when the list is null or empty.
        /// </summary>
        public RenderedElement FirstElement { get { return !ListExtensions.IsNullOrEmpty(_jigElements) ? _jigElements[0] : null; } }

        public MaterialPropertyControl AttachedControl { get; set; }

        #endregion

        #region MaterialPropertyControl

        public MaterialPropertyControl(MaterialProperty property, RenderedElement jigElement)
        {
            MaterialProperty = property;
            _jigElements.Add(jigElement);
        }

        /// <summary>
        /// Copies the source control's property via Clone and then overrides its shader type. The
        /// new control starts bound only to the given element, not to the source control's
        /// elements.
        /// </summary>
        public MaterialPropertyControl(MaterialPropertyControl existingProperty, ShaderPropertyType type, RenderedElement jigElement)
        {
            MaterialProperty = existingProperty.MaterialProperty.Clone();
            MaterialProperty.Type = type;
            _jigElements.Add(jigElement);
        }

        /// <summary>
        /// Needs MaterialProperty set first: header prefabs come from its attributes and the cell
        /// prefab is chosen from this control's runtime type. If the panel is missing, an error is
        /// logged and both prefab fields stay unset.
        /// </summary>
        protected void InitialiseUI()
        {
            MaterialPropertiesPanelController panel = JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.AdvancedToolsPanel.MaterialPropertiesPanel;
            if (panel == null)
            {
                Debug.LogError("The Advanced Material Panel was null.");
                return;
            }
            LayoutHeaderPrefabs = panel.GetUIElementFromHeaderAttributes(MaterialProperty.Attributes.ToList());
            CellPrefab = panel.GetUIElementFromType(this);
        }

        /// <summary>
        /// Any shader type not listed falls to default and returns null, so callers must handle a
        /// missing control.
        /// </summary>
        public static MaterialPropertyControl CreatePropertyControl(MaterialProperty property, RenderedElement jigElement)
        {
            MaterialPropertyControl newControl = null;
            switch (property.Type)
            {
                case ShaderPropertyType.Color:
                    // Contains is a case-sensitive substring test. "_Color" or "_ColorTint" gets
                    // the plain colour type, while "_BaseColor" has no "_Color" substring and is
                    // treated as HDR.
                    MaterialPropertyControlColor.ColorPropertyType colorPropertyType = property.Name.Contains("_Color") ? MaterialPropertyControlColor.ColorPropertyType.Color : MaterialPropertyControlColor.ColorPropertyType.HDR;
                    newControl = new MaterialPropertyControlColor(property, jigElement, colorPropertyType);
                    break;
                case ShaderPropertyType.Vector:
                    newControl = new MaterialPropertyControlVector(property, jigElement);
                    break;
                case ShaderPropertyType.Float:
                    newControl = new MaterialPropertyControlFloat(property, jigElement);
                    break;
                case ShaderPropertyType.Int:
                    newControl = new MaterialPropertyControlInt(property, jigElement);
                    break;
                case ShaderPropertyType.Range:
                    newControl = new MaterialPropertyControlRange(property, jigElement);
                    break;
                case ShaderPropertyType.Texture:
                    newControl = new MaterialPropertyControlTexture(property, jigElement);
                    break;
                default:
                    break;
            }
            return newControl;
        }
        
        public abstract void SetSpawnedUI(GameObject spawnedUI);

        /// <summary>
        /// Null and already-bound elements are ignored, so this method never adds duplicates.
        /// </summary>
        public void AddJigElementToControl(RenderedElement jigElement)
        {
            if (jigElement == null || _jigElements.Contains(jigElement))
                return;
            
            _jigElements.Add(jigElement);
        }

        public abstract bool Equals(MaterialPropertyControl otherControl);

        public bool TryGetFirstElement(out RenderedElement firstElement)
        {
            return _jigElements.TryGetFirst(out firstElement);
        }

        /// <summary>
        /// Returns false with value 0 when there is no element, no stage data or no matching float.
        /// </summary>
        public bool TryGetFloat(out float value, out RenderedElement element)
        {
            // A running tween means the live material holds an in-between value, so the element's
            // saved data for the current stage is read instead.
            if (TryGetFirstElement(out element) && DOTween.IsTweening(element.Renderer.material))
            {
                var stageData = JigSingleton<StageManager>.Instance.GetElementDataForStage(element.gameObject, JigSingleton<StageManager>.Instance.CurrentStageIndex);

                if (stageData?.Material == null)
                {
                    value = 0;
                    return false;
                }

                // Tried as Float first, then as Range. If neither lookup finds the name, control
                // falls through to the zero/false result at the end.
                if (stageData.Material.TryGetValue(MaterialProperty.Name, ShaderPropertyType.Float, out value) ||
                    stageData.Material.TryGetValue(MaterialProperty.Name, ShaderPropertyType.Range, out value))
                {
                    return true;
                }
            }
            else if (TryGetFirstElement(out element) && element.Renderer.material.TryGetFloat(MaterialProperty.Name, out value))
            {
                return true;
            }

            value = 0;
            return false;
        }

        public bool TryGetColor(out Color value, out RenderedElement element)
        {
            if (TryGetFirstElement(out element) && DOTween.IsTweening(element.Renderer.material))
            {
                var stageData = JigSingleton<StageManager>.Instance.GetElementDataForStage(element.gameObject, JigSingleton<StageManager>.Instance.CurrentStageIndex);
                if (stageData?.Material == null)
                {
                    value = default;
                    return false;
                }
                // Unlike the float path, this makes no existence check: whatever GetValue returns
                // is reported as success.
                value = stageData.Material.GetValue<Color>(MaterialProperty.Name, ShaderPropertyType.Color);
                return true;
            }
            
            else if(TryGetFirstElement(out element) && element.Renderer.material.TryGetColor(MaterialProperty.Name, out value))
            {
                return true;
            }

            value = default;
            return false;
        }
        
        /// <summary>
        /// Textures are always read from the live material; there is no tween or stage-data branch.
        /// </summary>
        public bool TryGetTexture(out Texture texture, out RenderedElement element)
        {
            if (TryGetFirstElement(out element) && element.Renderer.material.TryGetTexture(MaterialProperty.Name, out texture))
            {
                return true;
            }

            texture = null;
            return false;
        }
        
        #endregion
    }
}
