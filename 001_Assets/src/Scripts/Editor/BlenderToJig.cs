/*
 * Reads a JSON export of models and their sub-objects, matches each sub-object to a scene element
 * of the same model, then reparents and recolours the matched elements. A first pass fills two
 * maps: one from element to its sub-object data, and one from element name to element for parent
 * lookups. The second pass needs the first to have finished, so a parent is found wherever it
 * appears in the input.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuanoRen
{
    public class BlenderToJig : MonoBehaviour
    {
        public static void BlenderFileConversionToJigData(string path)
        {
            // Read and deserialize the JSON
            byte[] bytes = File.ReadAllBytes(path);
            // JsonUtility only fills public fields of the [Serializable] classes below whose names
            // match the JSON keys.
            BlenderInputData input = JsonUtility.FromJson<BlenderInputData>(Encoding.UTF8.GetString(bytes));

            // Add throws if one element is matched by two sub-objects, which stops the whole
            // conversion.
            Dictionary<JigElement, SubObject> jigDictionary = new Dictionary<JigElement, SubObject>();
            // Only the first element stored under a name is kept, because of the ContainsKey check
            // when adding.
            Dictionary<string, JigElement> jigElementDictionary = new Dictionary<string, JigElement>(); // Lookup dictionary for parents

            // Match the sub objects of each model with the scene's elements
            foreach (BlenderModel model in input.BlenderModels)
            {
                // A model with no loaded jig model of that name is skipped. If several share the
                // name, the first one is used.
                JigModel jigObj = DataManager.JigModelData.Models.Where(m => m.ModelName == model.ModelName).FirstOrDefault();
                if (jigObj == null)
                {
                    continue;
                }
                string currentModelID = jigObj.UID;

                foreach (SubObject subOb in model.SubObjects)
                {
                    // The element may match either the plain or the unique sub-object name.
                    // Limiting the search to the current model's UID keeps equal names in other
                    // models from matching.
                    JigElement tempJigElement = JigSingleton<ElementManager>.Instance.JigElements
                        .Where(e => ((e.GetGuidAndName().Name == subOb.UniqueSubObjectName || e.GetGuidAndName().Name == subOb.SubObjectName) &&
                                     e.ModelUID == currentModelID))
                        .FirstOrDefault();

                    string name = tempJigElement != null ? tempJigElement.GetGuidAndName().Name : null;

                    // Store JigElement and SubObject pair
                    if (tempJigElement != null)
                    {
                        jigDictionary.Add(tempJigElement, subOb);

                        // Each model has its own InnerParent, so the model name is appended to
                        // keep them apart. For example, model "Frame" gives the key
                        // "InnerParent_Frame".
                        if (name == "InnerParent")
                        {
                            name = name + "_" + model.ModelName;
                        }

                        if (!jigElementDictionary.ContainsKey(name))
                        {
                            jigElementDictionary.Add(name, tempJigElement);
                        }
                    }
                }
            }

            // Apply the SubObject data to the matched elements
            foreach (JigElement jigElement in jigDictionary.Keys)
            {
                Color blenderColor = jigDictionary[jigElement].BlenderColor;

                string parentName = jigDictionary[jigElement].ParentName;
                string parentUniqueName = jigDictionary[jigElement].UniqueParentName;
                JigElement parentJigElement = null;

                // Parenting handling
                if (parentName != "InnerParent" && parentName != "ObjectParent")
                {
                    // The plain parent name is tried before the unique one. A parent name that
                    // matches neither key leaves the element unparented.
                    if (jigElementDictionary.ContainsKey(parentName))
                    {
                        parentJigElement = jigElementDictionary[parentName];
                    }
                    else if (jigElementDictionary.ContainsKey(parentUniqueName))
                    {
                        parentJigElement = jigElementDictionary[parentUniqueName];
                    }

                    if (parentJigElement != null)
                    {
                        jigElement.SetParentElement(parentJigElement.gameObject);
                        // The parent is also recorded in the current stage's entry for this
                        // element. That indexer expects the element to be registered in the stage.
                        JigSingleton<StageManager>.Instance.CurrentStage.Elements[jigElement.gameObject].ParentObject =
                            parentJigElement.gameObject;
                        JigSingleton<StageManager>.Instance.CurrentStage.Elements[jigElement.gameObject].ParentName =
                            parentJigElement.name;
                    }
                }

                // Material handling
                if (jigElement.GetGuidAndName().Name != "InnerParent" &&
                    jigElement is QuanoRen.JigElements.RenderedElement renderedElement)
                {
                    // The material is set first, so the Blender colour assigned next overrides the
                    // material's own colour.
                    renderedElement.SetMaterial(jigDictionary[jigElement].MaterialID, null, false, false, true);
                    renderedElement.Renderer.material.color = blenderColor;
                }
            }
        }

        #region - Blender to Jig data structures

        [Serializable]
        public class SubObject
        {
            public string SubObjectName;
            public string UniqueSubObjectName;
            public int MaterialID;
            public string MaterialName;
            public string ParentName;
            public string UniqueParentName;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public Color BlenderColor;
        }

        [Serializable]
        public class BlenderModel
        {
            public string ModelName;
            public string FullFileName;
            public List<SubObject> SubObjects;
        }

        [Serializable]
        public class BlenderInputData
        {
            public List<BlenderModel> BlenderModels;
        }

        #endregion
    }
}
