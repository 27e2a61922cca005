using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen;
using QuanoRen.Actions;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.JigElements;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using UnityEngine;

/// <summary>
/// Manages all the JigElements on the active Jig
/// </summary>
public class ElementManager : JigSingleton<ElementManager>
{
    public GameObject ChildSelection;
    public GameObject ParentSelection;

    public List<JigElement> JigElements = new List<JigElement>();
    public Dictionary<JigElement, float> ElementsAlphaValues = new Dictionary<JigElement, float>();

    private ElementData _savedElementData;
    private PivotModifier _pivotModifier;

    private float _maxExplodeValue = 6f;
    private float _currentExplodeRatio = 0.3f;
    private readonly float _defaultExplodeRatio = 0.3f;
    private readonly List<ExplodeEffect> _explodeJigEffect = new List<ExplodeEffect>();

    #region Get/Set

    /// <summary>
    /// Get an array of hidden elements
    /// </summary>
    public List<JigElement> GetHiddenElements =>
        JigElements?.Where(x => x != null && x.IsHiddenSelf).ToList();

    /// <summary>
    /// True if a copy of an element has been saved
    /// </summary>
    public bool IsElementCopied => _savedElementData != null;

    /// <summary>
    /// Return the current pivot modifier target
    /// </summary>
    public JigElement PivotModifierTarget => _pivotModifier.TargetElement;

    public float MaxExplodeValue
    {
        get => _maxExplodeValue;
        set
        {
            float old = _maxExplodeValue;
            _maxExplodeValue = value;

            // This reapplies the current ratio over 0.2 seconds only when the value really
            // changes. SetJigExplodeRatio does nothing while the Jig is not exploded. With a max
            // of 6 and a ratio of 0.3, parts move 1.8.
            if (old != value) SetJigExplodeRatio(_currentExplodeRatio, 0.2f);
        }
    }

    /// <summary>
    /// True if the Jig is exploded
    /// </summary>
    public bool IsJigExploded
    {
        get
        {
            for(int i = 0, n = _explodeJigEffect.Count; i < n; ++i)
                if (_explodeJigEffect[i].IsJigExploded) return true;

            return false;
        }
    }

    /// <summary>
    /// Return the ratio between 0 to 1 representing how much exploded is the Jig
    /// </summary>
    public float CurrentExplodeRatio => _currentExplodeRatio;

    #endregion

    /// <summary>
    /// Checks if materials of the objects match each other
    /// </summary>
    /// <param name="elements"></param>
    /// <returns></returns>
    public bool IsElementsColorMatching(List<RenderedElement> elements)
    {
        if (elements == null || !elements.Any()) return true;

        // The reference colour comes from the first child tagged "element" that exists in the
        // current stage. If none is found, or the list is empty, the colours count as matching.
        var firstElement = elements[0].GetComponentsInChildren<RenderedElement>();
        var compareObj = firstElement.FirstOrDefault(x =>
            x.gameObject.CompareTag("element") &&
            JigSingleton<StageManager>.Instance.CurrentStage.Elements.ContainsKey(x.gameObject));

        if (compareObj != null)
        {
            // A missing stage material gives the default colour as the reference.
            var referenceColor = compareObj.CurrentStageData?.Material?.GetColor() ?? default;

            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].IsInnerParent())
                {
                    var subComponents = elements[i].gameObject.GetComponentsInChildrenOnly<RenderedElement>(false, true);
                    foreach (var renElement in subComponents)
                    {
                        if (JigSingleton<StageManager>.Instance.CurrentStage.Elements.TryGetValue(renElement.gameObject,
                                out var stageData))
                        {
                            if (referenceColor != stageData.Material.GetColor()) return false;
                        }
                    }
                }
                else
                {
                    // Element might have just been deleted and tried to restore by undo
                    if (JigSingleton<StageManager>.Instance.CurrentStage.Elements.TryGetValue(
                            elements[i].gameObject, out var stageData))
                    {
                        if (referenceColor != stageData.Material.GetColor()) return false;
                    }
                }
            }
        }

        return true;
    }

    public (bool, int) IsMaterialMatched
    {
        get
        {
            // This returns (true, id) only if every selected rendered element uses the first
            // part's material ID. Inner parents are checked through their children, and empty
            // inner parents are skipped. Any mismatch gives (false, -1).
            if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected || !JigSingleton<SelectionManager>.Instance.TryGetFirstSelectedOfType(out RenderedElement firstElement))
                return (false, -1);

            var firstPart = firstElement.GetComponentsInChildren<RenderedElement>()
                .FirstOrDefault(x => x.gameObject.CompareTag("element"));

            if (firstPart == null) // No appropriate elements found to match with...
                return (false, -1);

            var materialID = firstPart.CurrentMaterialID;
            var innerParents = JigSingleton<SelectionManager>.Instance.GetSelectionOfType<RenderedElement>();

            for (int i = 0; i < innerParents.Count; i++)
            {
                var current = innerParents[i];
                if (current.IsInnerParent())
                {
                    var children = current.GetOriginalChildren(false);
                    if (children == null || children.Length == 0) continue;

                    foreach (JigElement child in children)
                    {
                        if (child is RenderedElement ren)
                            if (materialID != ren.CurrentMaterialID)
                                return (false, -1);
                    }
                    continue;
                }
                if (materialID != current.CurrentMaterialID)
                    return (false, -1);
            }
            return (true, materialID);
        }
    }


    #region Pivot Modifier
    /// <summary>
    /// Try to get the current pivot modifier existing in the scene.
    /// Returns true if the pivot modifier exists
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool TryGetPivotModifier(out PivotModifier value)
    {
        value = _pivotModifier;
        return value != null;
    }

    /// <summary>
    /// Creates a <b>PivotModifier</b> and returns it if the pivot modifier <b>does not</b> exist,
    /// otherwise it <b>returns the existing one</b>
    /// </summary>
    /// <returns></returns>
    public PivotModifier GetOrCreatePivotModifier()
    {
        // This is created once and reused on later calls.
        if (_pivotModifier == null)
            _pivotModifier = PivotModifier.Create();

        return _pivotModifier;
    }
    #endregion

    /// <summary>
    /// Calculate the bary center for all the JigElements children of the provided parent
    /// </summary>
    /// <param name="parent">The provided parent</param>
    /// <param name="calculateMeshBoundsAverage">If TRUE then the mesh bound average will be calculated, otherwise
    /// the world position will be used to calculate the bary center</param>
    /// <returns></returns>
    public Vector3 GetChildrenBaryCenter(GameObject parent, bool calculateMeshBoundsAverage = false)
    {
        List<Vector3> points = new List<Vector3>();

        // Only active objects that have both a mesh filter and a JigElement count. Mesh centres
        // are converted to world space before averaging.
        foreach (var meshFilter in parent.GetComponentsInChildrenOnly<MeshFilter>(true, true))
        {
            var jelement = meshFilter.gameObject.JigElement();
            if (meshFilter.gameObject.activeInHierarchy && jelement != null)
                points.Add(calculateMeshBoundsAverage
                    ? jelement.transform.TransformPoint(jelement.GetMeshCenter())
                    : jelement.transform.position);
        }

        return Utility.GetBaryCenter(points.ToArray());
    }

    #region ShowHide

    /// <summary>
    /// Shows hidden JigElements
    /// </summary>
    public void ShowHiddenElements()
    {
        ShowElements(GetHiddenElements);
    }

    /// <summary>
    /// Hides provided JigElements
    /// </summary>
    public void HideElements(List<JigElement> jigElements)
    {
        if (jigElements == null || jigElements.Count == 0) return;

        foreach (var element in jigElements)
        {
            if (element == null) continue;
            element.Hide(true);
        }
    }

    /// <summary>
    /// Shows provided JigElements
    /// </summary>
    public void ShowElements(List<JigElement> jigElements)
    {
        if (jigElements == null || jigElements.Count == 0) return;

        foreach (var element in jigElements)
        {
            if (element == null) continue;
            element.Show(true);
        }
    }

    #endregion

    /// <summary>
    /// Runs through selected elements and returns them ONLY IF all of them are related to the same model
    /// </summary>
    /// <param name="elements"></param>
    /// <returns></returns>
    public JigModel GetJigModelForElements(List<JigElement> elements)
    {
        // With several elements, a single model is returned only when every element has the first
        // element's model UID. A null first model gives null.
        if (!elements.Any()) return null;

        if (elements.Count > 1)
        {
            var model = elements[0].GetJigModel();
            if (model == null || elements.Any(selectedElement => selectedElement.ModelUID != model.UID))
            {
                Debug.Log("Elements from different models selected");
                return null;
            }

            return model;
        }

        return elements[0].GetJigModel();
    }

    /// <summary>
    /// Get the Jig model for all the selected elements
    /// </summary>
    /// <returns></returns>
    public List<JigModel> GetJigModelsForSelectedElements()
    {
        // This returns null when nothing is selected. Otherwise it holds one entry per selected
        // element, so a model can appear more than once.
        if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected) return null;

        List<JigModel> ret = new List<JigModel>();
        foreach (var element in JigSingleton<SelectionManager>.Instance.SelectedElements)
            ret.Add(element.JigElement().GetJigModel());

        return ret;
    }

    /// <summary>
    /// Retrieves the JigElement with the specified simple name
    /// </summary>
    /// <param name="simpleName">Name of the element to get</param>
    /// <returns></returns>
    public JigElement GetElementForName(string simpleName)
    {
        // This returns the first match only, and names can repeat across models. The overload
        // taking modelUID narrows it to one model.
        return JigElements.FirstOrDefault(e =>
        {
            return e.GetGuidAndName().Name == simpleName;
        });
    }

    public GameObject GetElementForSimpleName(string simpleName)
    {
        var element = JigElements.FirstOrDefault(e =>
        {
            return e.GetGuidAndName().Name == simpleName;
        });

        return element != null ? element.gameObject : null;
    }

    public GameObject GetElementForSimpleName(string simpleName, string modelUID)
    {
        var element = JigElements.FirstOrDefault(e =>
        {
            return e.GetGuidAndName().Name == simpleName && e.ModelUID == modelUID;
        });

        return element != null ? element.gameObject : null;
    }

    public GameObject GetElementForUID(string UID)
    {
        var element = JigElements.FirstOrDefault(e => e.UID == UID);

        return element != null ? element.gameObject : null;
    }


    /// <summary>
    /// Retrieves all the JigElements that have been tagged with the specified internal tag
    /// </summary>
    /// <param name="tag">The internal tag applied to the elements that need to be retrieved</param>
    /// <returns></returns>
    public JigElement[] GetJigElementsForInternalTag(string tag)
    {
        return JigElements.Where(x => x.GetJigModel().InternalTags.Contains(tag)).ToArray();
    }

    /// <summary>
    /// Find the JigElement for a given question and answer pair. 
    /// Determines which JigElement owns a specific question and answer pair.
    /// </summary>
    /// <param name="dataToMatch"></param>
    /// <returns></returns>
    public JigElement GetJigElementForElementDataMap(ElementToDataMap dataToMatch)
    {
        return JigElements.FirstOrDefault(e => e.IsMatchingData(dataToMatch));
    }

    /// <summary>
    /// Return the list of visible JigElement within 
    /// the camera's view frustum
    /// </summary>
    /// <param name="camera"></param>
    /// <returns></returns>
    public List<JigElement> GetVisibleJigElements(Camera camera) => JigElements.Where(e =>
        e != null && e.TryGetComponent(out RenderedElement _) && !e.IsHiddenInHierarchy &&
        e.gameObject.activeInHierarchy && e.IsInView(camera)).ToList();

    /// <summary>
    /// Replaces selection of parts, that cover the whole model with whole Parent element.
    /// </summary>
    public List<GameObject> UpdateWithParentForWholeModel(List<GameObject> elements)
    {
        var processedElements = new List<GameObject>();

        if (elements != null && elements.Count > 0)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                // Elements already taken, or whose parent was taken, are skipped. Every element
                // here must have a transform parent.
                if (elements[i] == null || processedElements.Contains(elements[i]) ||
                    processedElements.Contains(elements[i].transform.parent.gameObject)) continue;

                if (elements[i].CompareTag("InnerParent"))
                {
                    processedElements.Add(elements[i]);
                    continue;
                }

                //We first want to get all the elements that belong to the parent of elements[i]
                var childrenToAdd = elements.Where(x => x.transform.parent == elements[i].transform.parent);
                //If the number of elements to be added is the same number as the count of elements[i]'s parent and elements[i] itself is an InnerParent
                if (childrenToAdd.Count() == elements[i].transform.parent.childCount &&
                    elements[i].CompareTag("InnerParent"))
                    //We add elements[i]'s parent gameObject.
                    //This method is useful when using multi select to select more than one object from a model that might have nested elements.
                    //With this method, the parent of the selected elements will be selected. 
                    //This allows users to drag or highlight all of them by dragging the parent.
                    processedElements.Add(elements[i].transform.parent.gameObject);
                else
                    processedElements.AddRange(childrenToAdd);
            }
        }

        return processedElements;
    }

    /// <summary>
    /// Removes elements that have their parent also in the the selection.
    /// </summary>
    public List<GameObject> RemoveParentedChildrenInElements(List<GameObject> elements)
    {
        // This keeps inner parents and any element whose direct parent is not also in the list.
        // Only the direct parent is checked.
        return elements.Where(x => x.CompareTag("InnerParent") || !elements.Contains(x.transform.parent.gameObject)).ToList();
    }

    /// <summary>
    /// Set elements to ignore raycast and be transparent when in AR mode. They serve as occluders
    /// but can't be seen or interacted with
    /// </summary>
    public void SetElementsForARMode()
    {
        foreach (JigElement jigElement in JigElements)
        {
            // Only fully transparent rendered elements with no actions in the current stage stop
            // taking raycasts. They still render as occluders.
            if (jigElement is RenderedElement renEle && renEle.Renderer.material.color.a < 0.001f) // has 0 alpha
            {
                var getAction = jigElement.GetActionsForCurrentStage(true, false);
                if (getAction.Item1 == null || getAction.Item1.IsNullOrEmpty()) jigElement.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            }
        }
    }

    /// <summary>
    /// Set all elements to be interactable, and be rendered when the user exits AR mode
    /// </summary>
    public void SetElementsForNormalMode()
    {
        foreach (JigElement jigElement in JigElements)
        {
            // Every element goes back to the manager's layer, including ones that were never
            // changed.
            jigElement.gameObject.layer = JigSingleton<GameManager>.Instance.JigElementLayerMaskIndex;
        }
    }

    /// <summary>
    /// Returns true if all selected GameObjects are RenderedElements
    /// </summary>
    /// <returns></returns>
    public bool MeshSelected()
    {
        // This guard is needed because All on an empty selection would return true.
        if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count <= 0) return false;

        return JigSingleton<SelectionManager>.Instance.SelectedElements.All(o => o.CompareTag("element"));
    }

    /// <summary>
    /// Returns true if parent and target objects are not null, not the same object and parenting is defined as possible by the parent element.
    /// </summary>
    /// <param name="target"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    public static bool IsParentingAuthorized(JigElement target, JigElement parent)
    {
        // Moving an element under the parent it already has is refused, so ParentElement reports
        // no change.
        if (target == null || parent == null || target == parent ||
            target.transform.parent == parent.transform) return false;

        var parentObj = parent.gameObject;

        if (parent is SceneRootElement) return false; //cannot parent to root element
        if (target is SceneRootElement) return false;

        //Returns false when tries to drop element inside itself
        if (target.transform.Children(true).Any(x => x == parent.transform)) return false;

        // Parenting is allowed only inside one inner parent. That means either both share the same
        // inner parent, or the new parent is the child's own inner parent.
        return parent.InnerParent == target.InnerParent || parentObj == target.InnerParent;
    }

    /// <summary>
    /// Returns a value indicating whether the provided collection of parts can be parented to the provided element
    /// </summary>
    /// <param name="targets"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    public static bool IsParentingPossible(JigElement[] targets, JigElement parent)
    {
        if (targets == null || parent == null || targets.Length == 0) return false;

        // This is true as soon as one target may be parented, not when all of them may.
        for (int i = 0; i < targets.Length; i++)
            if (IsParentingAuthorized(targets[i], parent)) return true;

        return false;
    }

    /// <summary>
    /// Child's parent will become the parent element
    /// </summary>
    /// <param name="parent">Parent object</param>
    /// <param name="children">Elements to be parented</param>
    public bool ParentElements(JigElement parent, JigElement[] children)
    {
        if (parent == null || children == null || children.Length == 0)
        {
            Debug.Log("PARENTING: Not doing anything. target or children is null or children empty");
            return false;
        }

        var didModify = false;

        // Every child is tried even after one fails. The result is true if at least one was
        // reparented.
        for (int i = 0; i < children.Length; i++)
            didModify |= ParentElement(parent, children[i]);

        return didModify;
    }

    /// <summary>
    /// Child's parent will become the parent element
    /// </summary>
    /// <param name="parent">Parent object</param>
    /// <param name="child">Element to be parented</param>
    public bool ParentElement(JigElement parent, JigElement child)
    {
        if (parent == null || child == null || child == parent)
        {
            Debug.Log("JIG PARENTING: Not doing anything. target is null or ourself");
            return false;
        }

        if (!IsParentingAuthorized(child, parent))
        {
            Debug.Log("JIG PARENTING: Trying to do illegal parenting");
            return false;
        }

        // For each stage, this records the child's world position, rotation and lossy scale under
        // the old parent. The pose comes from that stage's own ancestor transforms, so the child
        // can keep its world pose in every stage after reparenting. Keys are stages, and Add
        // throws if the same stage appears twice in Stages.
        Dictionary<StageData, (Vector3 pos, Quaternion rot, Vector3 scale)> tmp =
            new Dictionary<StageData, (Vector3 pos, Quaternion rot, Vector3 scale)>();

        var ancestors = child.gameObject.GetAncestors(JigSingleton<GameManager>.Instance.RootParent);

        foreach (var stage in JigSingleton<StageManager>.Instance.Stages)
        {
            foreach (var g in ancestors)
            {
                if (stage.Elements.TryGetValue(g, out var data))
                {
                    g.transform.localScale = data.Scale;
                    g.transform.SetLocalPositionAndRotation(data.Position, data.Rotation);
                }
            }

            tmp.Add(stage, (child.gameObject.transform.position, child.gameObject.transform.rotation, child.gameObject.transform.lossyScale));
        }


        // This puts the ancestors back to the current stage's pose before the hierarchy changes,
        // because the loop above left them in the last stage's pose.
        foreach (var g in ancestors)
        {
            if (JigSingleton<StageManager>.Instance.CurrentStage.Elements.TryGetValue(g, out var data))
            {
                g.transform.localScale = data.Scale;
                g.transform.SetLocalPositionAndRotation(data.Position, data.Rotation);
            }
        }

        child.SetParentElement(parent.gameObject);
        parent.AddChild(child.gameObject);
        
        // Ancestors are fetched again because the child now sits under the new parent. The old
        // list describes the previous hierarchy.
        ancestors = child.gameObject.GetAncestors(JigSingleton<GameManager>.Instance.RootParent);

        //We manipulate the parenting so that local positioning would not change, but world position and scaling would.
        foreach (var stage in JigSingleton<StageManager>.Instance.Stages)
        {
            //To be able to have a correct local rotation calculated for the child, we first need to remove the scaling and rotation
            //modification caused by the new parent inside the stage hierarchy.
            foreach (var g in ancestors)
            {
                if (stage.Elements.TryGetValue(g, out var data))
                {
                    g.transform.localScale = data.Scale;
                    g.transform.SetLocalPositionAndRotation(data.Position, data.Rotation);
                }
            }

            if (stage.Elements.TryGetValue(child.gameObject, out var stageData))
            {
                stageData.ParentObject = parent.gameObject;
                stageData.ParentName = parent.name;
                if (tmp.TryGetValue(stage, out var oldData))
                {
                    // The new local scale is the old world scale divided by the new parent's world
                    // scale, per axis. For example, an old lossy scale of 2 under a parent with
                    // lossy scale 4 gives a local scale of 0.5. A zero parent scale on any axis
                    // divides by zero.
                    Vector3 newScale = new Vector3(oldData.scale.x / child.transform.parent.lossyScale.x,
                        oldData.scale.y / child.transform.parent.lossyScale.y,
                        oldData.scale.z / child.transform.parent.lossyScale.z);
                    child.transform.localScale = newScale;
                    // World position and rotation are set after the scale. The resulting local
                    // values, taken under this stage's ancestor pose, then become the stage data.
                    child.transform.SetPositionAndRotation(oldData.pos, oldData.rot);
                    stageData.Position = child.transform.localPosition;
                    stageData.Rotation = child.transform.localRotation;
                    stageData.Scale = child.transform.localScale;
                }
            }
        }

        //Set the local position and rotation of the parent's parent to what it was before - in case we changed it to make sure
        //the local space was correctly calculated for hierarchy
        JigElement outline = null;

        // The ancestors return to the current stage's pose, since the loop above left them in the
        // last stage's pose. While walking them, this remembers the last selected ancestor found
        // so its outline can be refreshed.
        foreach (var g in ancestors)
        {
            if (JigSingleton<StageManager>.Instance.CurrentStage.Elements.TryGetValue(g, out var data))
            {
                g.transform.localScale = data.Scale;
                g.transform.SetLocalPositionAndRotation(data.Position, data.Rotation);
            }

            var jigElement = g.JigElement();
            if (jigElement != null && jigElement.IsSelected)
                outline = jigElement;
        }

        // If the child is selected, it keeps its own outline. Otherwise, a selected ancestor
        // redraws the outline that now covers the child. With neither, the child's outline is
        // cleared.
        if (child.IsSelected)
        {
            child.SetOutline(OutlineColor.Auto);
        }
        else if (outline != null)
        {
            outline.RefreshOutline();
        }
        else
        {
            child.SetOutline(OutlineColor.None);
        }

        return true;
    }

    /// <summary>
    /// Assigns the child to be parented to the parentselection element
    /// </summary>
    /// <param name="child"></param>
    public void PickChildElement(JigElement child)
    {
        if (child == null || child.gameObject == ParentSelection)
        {
            Debug.Log("PARENTING: Not doing anything. target is null or ourself");
            return;
        }

        // The child must already be in the current stage's Elements, or the indexer throws. Only
        // the current stage's parent data is updated.
        ChildSelection = child.gameObject;
        child.SetParentElement(ParentSelection);
        JigSingleton<StageManager>.Instance.CurrentStage.Elements[ChildSelection].ParentObject = ParentSelection;
        JigSingleton<StageManager>.Instance.CurrentStage.Elements[ChildSelection].ParentName = ParentSelection.name;
        ParentSelection.JigElement().AddChild(ChildSelection);
        ChildSelection = null;
        JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push(
            "Success parenting element!");
    }

    /// <summary>
    /// Returns top level elements in the selection.
    /// E.g. if child and parent are in selection, this returns parent only while child is a top level elements of selection.
    /// </summary>
    public List<GameObject> GetTopLevelElementsInSelection()
    {
        var renderedElementsInChildren = new List<GameObject>();
        //Go thru elements in Selection
        foreach (var element in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            GameObject highestParent = element;
            // Try Get Highest Parent for an Element
            while (JigSingleton<SelectionManager>.Instance.SelectedElements.Contains(
                       highestParent.transform.parent.gameObject))
                highestParent = highestParent.transform.parent.gameObject;

            renderedElementsInChildren.Add(highestParent);
        }

        return renderedElementsInChildren;
    }

    /// <summary>
    /// Hides jig by transitioning alpha to specified value
    /// </summary>
    /// <value> new alpha value </value>
    public void FadeOutJig(float value, float duration)
    {
        // The map is cleared on every fade-out, so FadeInJig restores the alpha captured by the
        // most recent fade-out only.
        ElementsAlphaValues.Clear();

        foreach (var jigElement in JigElements)
        {
            if (jigElement == null) continue;

            if (jigElement is RenderedElement renEle)
            {
                // Running tweens are completed first, so the stored alpha is the end value of any
                // earlier fade and not a value caught mid-tween.
                renEle.Renderer.material.DOComplete();
                var color = renEle.Renderer.material.color;

                if (!ElementsAlphaValues.ContainsKey(jigElement))
                    ElementsAlphaValues.Add(jigElement, color.a);
                else
                    ElementsAlphaValues[jigElement] = color.a;

                // Only elements more opaque than the target are faded, and only they lose their
                // collider. Elements already at or below it keep their state.
                if(color.a > value)
                {
                    if(renEle.Renderer.enabled || jigElement.TryGetTextElement( out _))
                    {
                        renEle.Fade(value: value, duration: duration);
                        jigElement.GetComponent<Collider>().enabled = false;
                    }
                }
            }
        }

        JigSingleton<UIController>.Instance.DescriptionCanvasController.HideAllLabels(false);
    }

    /// <summary>
    /// Fades in the jig by transitioning alpha to specified value multiplied
    /// </summary>
    /// <value> new alpha value multiplied </value>
    public void FadeInJig(float alphaRatio, float duration)
    {
        foreach (var element in JigElements)
        {
            if (element == null) continue;

            if (element is RenderedElement renEle)
            {
                renEle.Renderer.material.DOComplete();

                // An element missing from the map restores to 0. The error is logged only when the
                // map holds entries, so a fade-in without a prior fade-out stays quiet.
                float alphaValue = 0;

                if (ElementsAlphaValues.TryGetValue(element, out var val))
                    alphaValue = val;
                else if (ElementsAlphaValues.Values.Count > 0) Debug.LogError("Missing element. Can't restore alpha value");

                // The restored alpha is the ratio times the alpha saved at fade-out. For example,
                // 0.8 saved with a ratio of 0.5 gives 0.4.
                float newAlpha = alphaRatio * alphaValue;

                // Elements whose saved alpha was 0.1 or less are not faded in, and their colliders
                // stay as they are.
                if(alphaValue > 0.1f)
                {
                    if(!element.IsInnerParent() || element.TryGetTextElement( out _))
                    {
                        renEle.Fade(value: newAlpha, duration: duration, () => {
                            // The collider is re-enabled only after the fade finishes, and never
                            // for elements carrying a text element.
                            element.GetComponent<Collider>().enabled = !element.TryGetTextElement(out _);
                        });
                    }                    
                }                    
            }
        }

        // Labels hidden by FadeOutJig come back only on a full fade-in with a ratio of exactly 1.
        if(alphaRatio == 1f) JigSingleton<UIController>.Instance.DescriptionCanvasController.ShowHiddenLabels();
    }
    
    #region Exploding

    /// <summary>
    /// Enable jig exploding and create exploding handle if it doesn't exist
    /// </summary>
    /// <param name="isOn"></param>
    /// <param name="initialRatio"></param>
    public void ToggleExplodeJigs(bool isOn, float initialRatio = 0.5f)
    {
        if (isOn)
        {
            // Effects are built once, one per inner parent, and reused by later toggles. Inner
            // parents added after that get no effect until the list is cleared.
            if (_explodeJigEffect.Count < 1)
            {
                for (int i = 0, n = JigElements.Count; i < n; ++i)
                    if (JigElements[i].IsInnerParent()) _explodeJigEffect.Add(new ExplodeJigNoFall(JigElements[i]));
            }

            for (int i = 0, n = _explodeJigEffect.Count; i < n; ++i)
                _explodeJigEffect[i].EnableExplode(true);
                        
            // SetJigExplodeRatio returns early unless some effect reports IsJigExploded, so the
            // effects must be enabled before this call.
            SetJigExplodeRatio(initialRatio, 0.8f);
        }
        else
        {
            // Turning off only resets the effects and keeps them, since clearEffect is false. The
            // ratio then goes back to the default for the next toggle.
            ResetExplodedJig(transition: true);

            _currentExplodeRatio = _defaultExplodeRatio;
        }
    }

    /// <summary>
    /// Reset the jig exploded and removes the exploding effect it exists
    /// </summary>
    /// <param name="transition"></param>
    /// <param name="clearEffect"></param>
    public void ResetExplodedJig(bool transition, bool clearEffect = false)
    {
        for (int i = 0, n = _explodeJigEffect.Count; i < n; ++i)
        {
            // The effect is copied to a local because a C# for-loop shares one variable across
            // iterations. A callback that read _explodeJigEffect[i] would see the final index.
            var effect = _explodeJigEffect[i];
            _explodeJigEffect[i].ResetExplodedJig(transition,
                () => {
                    if (clearEffect)
                    {
                        effect.Destroy();

                        // The list is emptied only by the callback that finds no effect still
                        // exploded. Until the last reset finishes, destroyed effects stay in the
                        // list.
                        bool allEffectsReset = true;
                        for(int j = 0, x = _explodeJigEffect.Count; j < x; ++j)
                        {
                            if(_explodeJigEffect[j].IsJigExploded)
                            {
                                allEffectsReset = false;
                                break;
                            }
                        }

                        if (allEffectsReset) _explodeJigEffect.Clear();
                    }
                });
        }
    }

    /// <summary>
    /// Set the jig's explode ratio
    /// </summary>
    /// <param name="ratioValue"></param>
    public void SetJigExplodeRatio(float ratioValue, float duration = 0.8f)
    {
        if (!IsJigExploded) return;

        // The ratio is stored only while exploded, so calls made before the Jig explodes are
        // dropped. The distance is max times ratio: 6 × 0.5 = 3.
        _currentExplodeRatio = ratioValue;
        for (int i = 0, n = _explodeJigEffect.Count; i < n; ++i)
            _explodeJigEffect[i].ExplodeJig(_maxExplodeValue * ratioValue, duration);
    }
    #endregion

    #region Remove elements

    public bool WholeModelSelected()
    {
        // This guard is needed because All on an empty selection would return true.
        if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count == 0) return false;

        if (JigSingleton<SelectionManager>.Instance.SelectedElements.All(e => e.CompareTag("InnerParent")))
        {
            Debug.Log("Whole model because InnerParent is selected");
            return true;
        }

        string modelUID = JigSingleton<SelectionManager>.Instance.SelectedElements.First().GetComponent<JigElement>().ModelUID;
        var selectedModel = JigSingleton<DataManager>.Instance.JigData.JigModelData.Model(modelUID);

        if (JigSingleton<SelectionManager>.Instance.SelectedElements.All(e => e.GetComponent<JigElement>().ModelUID == modelUID))
        {
            foreach (var meshUID in selectedModel.SubMeshes.Select(m => m.UID))
            {
                // There is no submesh in the current selection with the same UID as the given model' submesh.
                // (An elementUID is equal to its submeshId, as well)
                if (!(GetElementForUID(meshUID).CompareTag("InnerParent") ||
                    JigSingleton<SelectionManager>.Instance.SelectedElements.Any(e => e.GetComponent<JigElement>().UID == meshUID)))
                    return false;
            }
            Debug.Log("Whole model because all submeshes are selected");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the provided elements from the scene and the Jig data. WARNING: Will destory GameObject from the scene!
    /// </summary>
    private void RemoveElements(List<GameObject> elements, bool confirmPopup)
    {
        if (elements == null || !elements.Any()) return;

        // Only inner parents are removed, so whole models are deleted. Plain parts in the list are
        // ignored.
        var toRemove = elements.Where(x => x != null && x.IsInnerParent()).ToList();
        if (toRemove == null || toRemove.Count == 0) return;

        // With a popup, deletion happens only when "Delete" is pressed, and this method returns at
        // once without removing anything.
        if (confirmPopup)
        {
            PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;
            
            popup.Configure(
                "Deleting a model",
                $"{(toRemove.Count == 1 ? "This model" : "These models")} will be permanently deleted from your Jig and removed from all steps. Are you sure?",
                PopupType.Error,
                false, "Don't show this again"
            );
            popup.Show(
                new PopupButton[] {
                    PopupButton.Primary(
                        "Delete",
                        () => {
                            for (int i = toRemove.Count - 1; i >= 0; i--)
                            {
                                // Elements are detached from the managers before Destroy, because
                                // Unity destroys objects only at the end of the frame.
                                var components = toRemove[i].GetComponentsInChildren<JigElement>(true);
                                foreach (var jigElement in components)
                                    jigElement.DetachFromManagers();

                                Destroy(toRemove[i]);
                            }

                            // History is cleared because undo entries would refer to objects that
                            // no longer exist.
                            JigSingleton<HistoryManager>.Instance.ClearHistory();

                            EventManager.TriggerEvent("ObjectDeleted");
                            QuanoRen.Analytics.JigAnalytics.LogDeleteButtonClicked();
                        }
                    ),
                    PopupButton.Secondary("Cancel"),
                }
            );

            return;
        }

        for (int i = toRemove.Count - 1; i >= 0; i--)
        {
            var components = toRemove[i].GetComponentsInChildren<JigElement>(true);
            foreach (var jigElement in components)
                jigElement.DetachFromManagers();

            Destroy(toRemove[i]);
        }

        JigSingleton<HistoryManager>.Instance.ClearHistory();

        EventManager.TriggerEvent("ObjectDeleted");
        QuanoRen.Analytics.JigAnalytics.LogDeleteButtonClicked();
    }

    /// <summary>
    /// Removes the selected elements from the scene and the Jig data. WARNING: Will destory GameObject from the scene!
    /// </summary>
    /// <param name="confirmPopup">If true, a confirmation popup is shown before the selected elements are deleted.</param>
    public void RemoveSelectedElements(bool confirmPopup = true)
    {
        RemoveElements(JigSingleton<SelectionManager>.Instance.SelectedElements, confirmPopup);
    }

    /// <summary>
    /// Overload of RemoveElements. Works like the original, except it takes a single element as input.
    /// </summary>
    /// <param name="element"></param>
    /// <param name="confirmPopup"></param>
    public void RemoveElements(GameObject element, bool confirmPopup = true)
    {
        if (element == null) return;
        RemoveElements(new List<GameObject> { element }, confirmPopup);
    }

    /// <summary>
    /// Removes a 3d model from the Jig, removing it from the hierarchy and the data
    /// </summary>
    /// <param name="modelUID"></param>
    public void RemoveModelFromJig(string modelUID)
    {
        List<JigElement> jigElements = new List<JigElement>();

        // Selecting the relevant scene elements
        var selectedElements = JigElements.Where(e => e.ModelUID == modelUID);

        // Removing the elements from any relvant stage, and creating a list for destoring the gameobjects
        foreach (JigElement jigElement in selectedElements)
        {
            foreach(var stageData in JigSingleton<StageManager>.Instance.Stages)
            {
                if (stageData.Elements.ContainsKey(jigElement.gameObject))
                    stageData.Elements.Remove(jigElement.gameObject);
            }

            JigSingleton<HistoryManager>.Instance.ClearHistoryForElement(jigElement);
            jigElements.Add(jigElement);
        }

        // The selection is cleared before the elements are destroyed, so it holds no destroyed
        // objects.
        JigSingleton<SelectionManager>.Instance.UnselectAll();

        // Destroying scene elements, removing them from the jigElements list
        for (int i = jigElements.Count - 1; i >= 0; i--)
        {
            jigElements[i].DisconnectChildren();
            JigElements.Remove(jigElements[i]);
            GameObject.Destroy(jigElements[i].gameObject);
        }

        // Deleting the model data
        JigSingleton<DataManager>.Instance.JigData.JigModelData.DeleteModel(modelUID);

        Debug.Log("Deleted " + jigElements.Count + " objects from Jig.");
    }
    #endregion

    #region Duplicate elements

    public void SelectAllElementsInModel(GameObject selectedElement)
    {
        var selectedJigElement = selectedElement.GetComponent<JigElement>();
        JigSingleton<SelectionManager>.Instance.SelectElements(JigElements.Where(e => e.ModelUID == selectedJigElement.ModelUID).ToList(),
            !JigSingleton<SelectionManager>.Instance.IsMultiSelecting);
    }

    /// <summary>
    /// Replaces target element with source element at the same transform and parent. Element names are also switched.
    /// Uses StageManagers ReplaceElement method to perform the replacement
    /// </summary>
    /// <param name="target"></param>
    /// <param name="source"></param>
    public void ReplaceElementWith(GameObject target, GameObject source)
    {
        JigSingleton<StageManager>.Instance.ReplaceElement(target, source);
    }

    /// <summary>
    /// Create a duplicate object of the specified jig element. New model UIDs are created and assigned to instance. New names and GUIDs are also created for elements.
    /// </summary>
    public void DuplicateElements(List<JigElement> jigElements, Vector3 position)
    {
        List<GameObject> duplicates = new List<GameObject>();
        
        foreach (var jigElement in jigElements)
        {
            var sourceModel = DataManager.JigModelData.Model(jigElement.ModelUID);
            var destModel = JigSingleton<DataManager>.Instance.JigData.JigModelData.DuplicateModel(jigElement.ModelUID);

            GameObject go = jigElement.Duplicate(true);
            JigElement[] jigElementsInGO = go.GetComponentsInChildren<JigElement>(true);

            foreach(var child in jigElementsInGO)
            {
                var outline = child.gameObject.GetComponent<cakeslice.Outline>();

                if(outline != null) outline.enabled = false;

                child.ModelUID = destModel.UID;

                // Adding name mappings
                string newElementName = Guid.NewGuid().ToString();
                // The submesh is looked up by the child's UID before Rename is called. Each copy
                // gets a fresh GUID name and its own cloned submesh in the new model.
                var sourceSubmesh = sourceModel.SubMeshes.Where(m => m.UID == child.UID).FirstOrDefault();

                if(sourceSubmesh != null)
                {
                    var destinationSubmesh = sourceSubmesh.Clone(newElementName);
                    destModel.SubMeshes.Add(destinationSubmesh);
                }
                else
                {
                    Debug.LogError("Mesh name/JigElement name mismatch.");
                }

                child.Rename(newElementName);
            }

            // Parenting keeps local values, but the world position is set right after anyway.
            go.transform.SetParent(jigElement.transform.parent, false);
            // This keeps each element's offset from the multi-select pivot. For example, a pivot
            // at (0,0,0), an element at (1,0,0) and a position of (5,0,0) put the copy at (6,0,0).
            go.transform.position = position +
                jigElement.transform.position -
                JigSingleton<SelectionManager>.Instance.MultiSelectPivot.transform.position;

            // GetComponentsInChildren without true leaves out inactive children, so only active
            // elements are added to the stages here.
            var newJigElements = go.GetComponentsInChildren<JigElement>().ToList();
            JigSingleton<StageManager>.Instance.AddModel(newJigElements);

            CopyTextBoxDataToDuplicate(jigElement, go);

            duplicates.Add(go);            
        }

        JigSingleton<HistoryManager>.Instance.UpdateHistory();
        JigSingleton<SelectionManager>.Instance.SelectElements(duplicates, true, true, true);

        EventManager.TriggerEvent("ObjectDuplicated");
    }

    private static void CopyTextBoxDataToDuplicate(JigElement source, GameObject copy)
    {
        if (!source.TryGetTextElement(out var sourceText)) return;

        var textBox = copy.GetComponentInChildren<TextElement>();
        if (textBox == null) return;

        // The source's current-stage text is copied to every stage of the copy.
        textBox.SetDataOnAllStages(sourceText.GetSavedDataForCurrentStage());
    }
    #endregion

    #region Copy Paste Properties
    /// <summary>
    /// Copies to a temp variable the description and color only of a JigElement ONLY if the model is the same
    /// </summary>
    /// <param name="jigElement"></param>
    /// <param name="showNotification"></param>
    public void CopyElementProperties(JigElement jigElement, bool showNotification = true)
    {
        if (jigElement == null) return;

        var materialData = new List<StageMaterialData>();
        var description = jigElement.CurrentStageDescription;
        TextBoxData? textBoxData = null;

        JigModel model = jigElement.GetJigModel();
        if (model != null)
        {
            // For an inner parent, one material is stored per non-inner-parent descendant in
            // GetOriginalChildren order. Pasting relies on that same order.
            if (jigElement.IsInnerParent())
            {
                foreach (var renderedElement in GetMaterialParts(jigElement))
                {
                    materialData.Add(renderedElement.CurrentStageData.Material);
                }

                // For single-object InnerParents, TextElement lives on the InnerParent itself,
                // so pull its text config alongside the material for proper paste symmetry.
                if (jigElement.IsSingleObjectModel() && jigElement.TryGetTextElement(out var textElement))
                    textBoxData = textElement.GetSavedDataForCurrentStage();
            }
            else
            {
                if (jigElement is RenderedElement renderedElement)
                {
                    materialData.Add(renderedElement.CurrentStageData.Material);
                }
            }
        }

        // Position and rotation are world values, while scale is local.
        _savedElementData = new ElementData
        {
            ID = jigElement.ModelUID,
            ModelMd5 = model?.Md5,
            Position = jigElement.transform.position,
            Rotation = jigElement.transform.rotation,
            Scale = jigElement.transform.localScale,
            Description = description,
            MaterialData = materialData.ToArray(),
            IsSpinning = jigElement.IsSpinning,
            SpinAxis = jigElement.SpinAxis,
            SpinSpeed = jigElement.SpinSpeed,
            TextBox = textBoxData,
            Hidden = jigElement.IsHiddenSelf
        };

        if (showNotification) JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push("Properties copied!");
    }

    public bool IsPastingMaterialPossible()
    {
        if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected) return false;

        // One saved material can go anywhere. Several need the first selected element to be the
        // same model as the copied one.
        return _savedElementData != null && _savedElementData.MaterialData.Length != 0 &&
               (_savedElementData.MaterialData.Length == 1 || _savedElementData.IsSameModelAs(JigSingleton<SelectionManager>
                       .Instance.SelectedElement.GetComponent<JigElement>()));
    }

    private static RenderedElement[] GetMaterialParts(JigElement jigElement) =>
        jigElement.GetOriginalChildren(true).OfType<RenderedElement>()
            .Where(part => !part.IsInnerParent())
            .ToArray();

    private static void SaveMaterialToCurrentStage(JigElement jigElement)
    {
        foreach (var renderedElement in GetMaterialParts(jigElement))
        {
            renderedElement.CurrentStageData?.UpdateMaterialData(renderedElement);
        }
    }

    /// <summary>
    /// Pastes the description and color only of a JigElement data that were previously saved
    /// ONLY if the copied and pasted models are the same
    /// </summary>
    /// <param name="usePosition"></param>
    /// <param name="useRotation"></param>
    /// <param name="useScale"></param>
    /// <param name="useDescription"></param>
    /// <param name="useMaterial"></param>
    /// <param name="useSpin"></param>
    /// <param name="useTextBox"></param>
    /// <param name="useVisibility"></param>
    /// <param name="showNotification"></param>
    public bool PasteElementProperties(bool usePosition = false, bool useRotation = false, bool useScale = false,
        bool useDescription = false, bool useMaterial = false, bool useSpin = false, bool useTextBox = false,
        bool useVisibility = false, bool showNotification = true)
    {
        if (_savedElementData == null) 
            return false;

        string names = string.Empty;
        var modelsToRebuild = new HashSet<JigModel>();

        foreach (var selectedElement in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            if (selectedElement.TryGetComponent(out JigElement jigElement))
            {
                if (usePosition) 
                    jigElement.transform.position = _savedElementData.Position;

                if (useRotation) 
                    jigElement.transform.rotation = _savedElementData.Rotation;

                if (useScale) 
                    jigElement.transform.localScale = _savedElementData.Scale;

                if (useDescription)
                    jigElement.SetDescription(_savedElementData.Description);

                if (useMaterial && _savedElementData.MaterialData != null && _savedElementData.MaterialData.Length > 0)
                {
                    bool modelChanged = false;
                    // A single saved material is applied to any rendered element, whatever its
                    // model. Several materials are applied only to the same model, paired by part
                    // order.
                    if (_savedElementData.MaterialData.Length == 1)
                    {
                        if (jigElement is RenderedElement renderedElement)
                        {
                            renderedElement.ApplyMaterialData(_savedElementData.MaterialData[0]);
                            modelChanged = true;
                        }
                    }
                    else if (_savedElementData.IsSameModelAs(jigElement))
                    {
                        RenderedElement[] materialParts = GetMaterialParts(jigElement);
                        // Parts and materials pair by index up to the shorter list. For example, 5
                        // saved materials and 3 parts apply 3.
                        int count = Mathf.Min(materialParts.Length, _savedElementData.MaterialData.Length);
                        for (int i = 0; i < count; i++)
                            materialParts[i].ApplyMaterialData(_savedElementData.MaterialData[i]);
                        modelChanged = count > 0;
                    }

                    if (modelChanged)
                    {
                        // The new material is written into the current stage's data. The model is
                        // then queued so its texture lists are rebuilt once after the loop.
                        SaveMaterialToCurrentStage(jigElement);
                        if (jigElement.JigModel != null)
                            modelsToRebuild.Add(jigElement.JigModel);
                    }
                }

                if (useSpin)
                {
                    if (_savedElementData.IsSpinning)
                        jigElement.SetAutoSpin(_savedElementData.SpinAxis, _savedElementData.SpinSpeed);
                    else
                        jigElement.CancelAutoSpin();
                }

                if (useTextBox && _savedElementData.TextBox is { } savedTextBox &&
                    jigElement.TryGetTextElement(out var targetTextElement))
                {
                    // TextBoxData is a value type, so savedTextBox is a copy. Setting MaxWidth
                    // keeps the target's own width without changing the saved data.
                    savedTextBox.MaxWidth = targetTextElement.GetSavedDataForCurrentStage().MaxWidth;
                    targetTextElement.SetData(savedTextBox);
                }

                if (useVisibility)
                {
                    if (_savedElementData.Hidden) jigElement.Hide(true);
                    else jigElement.Show(true);
                }
            }
        }

        // The HashSet makes each model rebuild only once, however many of its elements were pasted
        // onto.
        foreach (var affectedModel in modelsToRebuild)
            DataManager.JigModelData.RebuildModelsTextureLists(affectedModel);

        if (usePosition) names += "position, ";
        if (useRotation) names += "rotation, ";
        if (useScale) names += "scale, ";
        if (useDescription) names += "description, ";
        // Colour is listed only when materials were saved. The pasted list still counts every
        // requested flag, even when nothing is selected.
        if (useMaterial && _savedElementData.MaterialData.Length > 0) names += "color, ";
        if (useSpin) names += "spin, ";
        if (useTextBox) names += "text box, ";
        if (useVisibility) names += "visibility, ";

        // The result is true whenever at least one property flag was set, regardless of what was
        // applied.
        if (names != string.Empty)
        {
            // The trailing ", " is dropped and the first letter is capitalised. The last comma
            // then becomes " and": "position, rotation, scale, " ends up as "Position, rotation
            // and scale". A single name has no comma and stays as it is.
            names = names.Remove(names.Length - 2).UppercaseFirst();

            if (names.Split(',').Length > 0)
            {
                int pos = names.LastIndexOf(',');
                if (pos >= 0)
                {
                    names = names.Remove(pos, 1);
                    names = names.Insert(pos, " and");
                }
            }
            if (showNotification) JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push($"{names} pasted!");
            return true;
        }

        if (showNotification) JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push("Nothing to do, please select properties!");
        return false;
    }

    #endregion

    private void OnEnable()
    {
        // Each listener added here is removed in OnDisable, so re-enabling does not register
        // handlers twice.
        EventManager.StartListening(Events.DoubleTapped, OnDoubleTapped);
        EventManager.StartListening(Events.EnteredAR, OnEnteredAR);
        EventManager.StartListening(Events.LeftAR, OnLeftAR);
        EventManager.StartListening(Events.MouseDownOnElement, OnMouseDownOnElement);
    }

    private void OnDisable()
    {
        EventManager.StopListening(Events.DoubleTapped, OnDoubleTapped);
        EventManager.StopListening(Events.EnteredAR, OnEnteredAR);
        EventManager.StopListening(Events.LeftAR, OnLeftAR);
        EventManager.StopListening(Events.MouseDownOnElement, OnMouseDownOnElement);
    }

    private void OnDoubleTapped(object target, object data)
    {
        if (target == null) return;
        var gameObject = (GameObject)target;

        // The inner parent is selected only when it holds more than two JigElements, itself
        // included.
        if (gameObject.GetComponent<JigElement>().InnerParent.GetComponentsInChildren<JigElement>().Length > 2) // Selecting an element for inner parents without ele is possible
            JigSingleton<SelectionManager>.Instance.SelectInnerParentForElement(gameObject);
    }

    private void OnEnteredAR(object arg0, object arg1)
    {
        SetElementsForARMode();
    }

    private void OnLeftAR(object arg0, object arg1)
    {
        SetElementsForNormalMode();
        // Leaving AR resets the explode without a transition.
        ResetExplodedJig(false);
    }

    private void OnMouseDownOnElement(object arg0, object arg1)
    {
        if (JigSingleton<GameManager>.Instance.IsParenting)
            PickChildElement((arg0 as GameObject).JigElement());
    }

    [Serializable]
    public class ElementData
    {
        public string ID;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public string Description;
        public StageMaterialData[] MaterialData;
        public JigVideoAsset[] Video;
        public TextBoxData? TextBox;
        public bool Hidden;
        public string ModelMd5;
        public bool IsSpinning;
        public Vector3 SpinAxis;
        public float SpinSpeed;

        public bool IsSameModelAs(JigElement element)
        {
            // This is the same model by UID, or by a matching non-empty MD5 of the model file. An
            // element whose model has no MD5 matches only by UID.
            if (element.ModelUID == ID) return true;

            var elementMd5 = element.JigModel?.Md5;
            return !string.IsNullOrEmpty(elementMd5) && elementMd5 == ModelMd5;
        }
    }
}
