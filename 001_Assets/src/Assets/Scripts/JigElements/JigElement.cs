using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using cakeslice;
using DG.Tweening;
using QuanoRen;
using QuanoRen.Actions;
using QuanoRen.Core;
using QuanoRen.Core.Behaviours;
using QuanoRen.Core.Data;
using QuanoRen.Core.Helpers;
using QuanoRen.JigElements;
using QuanoRen.JigWorkshop.GLB;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.Video;

public abstract class JigElement : MonoBehaviour
{
    public JigSoundAsset Sound;
    public List<GameObject> ChildObjects;
    public Sequence LoadStageSeq;
    
    private bool _isSelected;
    public Material ParentingLineMaterial;

    public bool HiddenStateChanged;

    public GameObject DescriptionCanvas;
    
    public bool IsFlashing;
    // The unique ID for this element
    public string UID;
    // The name of the element, that is displayed in the UI
    public string SimpleName;
    // The TargetName - used for identifying this object however it is needed (AR, actions etc)
    public string TargetName;
    // The model UID for the model this element belongs to.
    public string ModelUID;
    // A parent object that is also a JigElement that is the root of this model - Refactor to JigElement later.
    public GameObject InnerParent;

    // Internal JigMesh object - cached and shortcut to this._data.JigModelData.Mesh(UID)
    private JigMesh _jigMesh;

    // Internal JigModel - cached and shortcut to this._data.JigModelData.Model(ModelUID)
    private JigModel _jigModel;

    private bool _previewSpin;

    public int CurrentMaterialID;

    public MaterialTypes MaterialType;
    
    #region Video

    protected VideoPlayer _currentVideoPlayer;

    [SerializeField] protected JigVideoAsset _video;

    protected VideoPlayer _loadingPlayer;

    protected bool _shouldPlayAfterVideoLoaded;

    #endregion
    
    #region Hideable

    /// <summary>
    /// Whether this element is set to be hidden
    /// </summary>
    private bool _isHidden;

    #endregion

    #region StageData

    /// <summary>
    /// Data that differs depending on the current stage (i.e. Transform, actions, etc...)
    /// </summary>
    private ElementStageData _currentStageData;

    #endregion

    /// <summary>
    /// Multiple delegates for listening to for the selected event
    /// </summary>
    public delegate void SelectionChanged(bool isSelected);

    public delegate void VisibilityChanged(bool hiddenSelf, bool hiddenInHirerachy);

    public event VisibilityChanged OnVisibilityChanged;
    
    public delegate void ElementDeleted();
    
    private cakeslice.Outline _elementOutline;

    [NonSerialized]
    protected Dictionary<(StageData, int), JigMaterialData> _originalProperties = new Dictionary<(StageData, int), JigMaterialData>();

    /// <summary>
    /// Where this element can be duplicated
    /// </summary>
    public abstract bool SupportsDuplication { get; }
    
    /// <summary>
    /// Where this thing can be pivot edited
    /// </summary>

    public virtual bool SupportsSnapping { get; } = true;

    public virtual bool SupportsPivotEditing { get; } = true;

    /// <summary>
    /// Where this element can be hidden
    /// </summary>
    public virtual bool SupportsVisibilityEditing { get; } = true;

    /// <summary>
    /// Where this element can participate in multiselect group moves/rotations.
    /// </summary>
    public virtual bool SupportsMultiselect { get; } = true;

    /// <summary>
    /// Whether this element can be deleted by the user.
    /// </summary>
    public virtual bool SupportsDeleting { get; } = true;

    /// <summary>
    /// Whether this element is included when the user copies a model's transforms onto a clipboard.
    /// </summary>
    public virtual bool SupportsTransformCopyPaste { get; } = true;

    public string CurrentStageDescription { get; set; }
    
    public abstract JigElementType ElementType { get; }

    public virtual GameObject Duplicate() => Instantiate(gameObject, transform.parent);

    public virtual void SetForStage(ElementStageData data) { }

    public Vector3 Scale
    {
        get => transform.localScale;
        set => transform.localScale = value;
    }

    public GameObject ParentObject => transform.parent == null ? null : transform.parent.gameObject;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            OnSelectionChanged?.Invoke(_isSelected);
        }
    }

    /// <summary>
    /// If this element is an inner parent and it has no meta data for its description then
    /// the description of its children will be returned if all the same.
    /// </summary>
    /// <returns>The JigObject's description</returns>
    public string GetDescriptionText()
    {
        if (IsInnerParent())
        {
            if (IsSingleObjectModel())
            {
                var childObjectElement = gameObject.GetComponentInChildrenOnly<JigElement>();
                if (childObjectElement == null)
                {
                    return null;
                }

                return childObjectElement.GetDescriptionText();
            }

            // Includes inactive children but leaves out those not in the current stage. Returns
            // null when there are none or when their descriptions differ.
            var allChildrenElements = GetChildren(true, true, false, false);

            if (allChildrenElements.Count == 0)
                return null;
            string commonDescription = allChildrenElements[0].GetDescriptionText();
            if (allChildrenElements.Any(x => x.GetDescriptionText() != commonDescription))
                return null;
            
            return commonDescription;
        }

        return CurrentStageDescription;
    }

    /// <summary>
    /// If this element is an inner parent and it has no meta data for whether to display its description always
    /// then the display state of its children will be returned if all the same.
    /// </summary>
    /// <returns>The JigObject's description always on state</returns>
    public bool? GetDescriptionAlwaysOn()
    {
        if (IsInnerParent())
        {
            if (IsSingleObjectModel())
            {
                var childObjectElement = gameObject.GetComponentInChildrenOnly<JigElement>();
                if (childObjectElement == null)
                {
                    return null;
                }

                return childObjectElement.GetDescriptionAlwaysOn();
            }
            
            var allChildrenElements = GetChildren(true, true, false, false);
            if (allChildrenElements.Count == 0)
                return null;
            
            bool? commonStatus = allChildrenElements[0].GetDescriptionAlwaysOn();
            // Compares nullable values, so a null from one child and true from another count as
            // mixed and give null.
            if (allChildrenElements.Any(x => x.GetDescriptionAlwaysOn() != commonStatus))
                return null;
            
            return commonStatus;
        }

        return IsDescriptionAlwaysOn;
    }

    public bool IsDescriptionAlwaysOn { get; protected set; }

    public DescriptionPanelController DescriptionPanelController { get; private set; }

    public JigElement OriginalInnerParent { get; private set; }

    public JigMesh JigMesh
    {
        get
        {
            // A null lookup is not cached and is retried on each access. Once found, the mesh is
            // reused.
            if (_jigMesh == null)
                _jigMesh = DataManager.JigModelData.Mesh(UID);

            return _jigMesh;
        }
    }

    public JigModel JigModel
    {
        get
        {
            if (_jigModel == null)
                _jigModel = DataManager.JigModelData.Model(ModelUID);

            return _jigModel;
        }
    }

    public bool IsPreviewingSpin
    {
        // True whenever GameManager.ShowEffects is on, whatever the flag says.
        get => _previewSpin || GameManager.ShowEffects;
        set
        {
            // Turning preview off snaps the rotation back to the stage rotation.
            if (!value)
            {
                ResetSpinEffect();
            }

            _previewSpin = value;
        }
    }

    /// <summary>
    /// Whether the object is currently spinning or not.
    /// </summary>
    public bool IsSpinning { get; private set; }

    /// <summary>
    /// The current spin speed of the object
    /// </summary>
    public float SpinSpeed { get; protected set; }

    /// <summary>
    /// The current spin axis of the object
    /// </summary>
    public Vector3 SpinAxis { get; protected set; }

    public JigVideoAsset Video => _video;

    /// <summary>
    /// A video asset with an empty or missing URL counts as no video.
    /// </summary>
    public bool HasVideo => Video != null && !string.IsNullOrEmpty(Video.GetUrl(true));

    /// <summary>
    /// Whether the element is hidden because the user has hidden it themselves
    /// </summary>
    public bool IsHiddenSelf => _isHidden;

    /// <summary>
    /// Whether the element should be hidden, or if its parent is hidden
    /// </summary>
    public bool IsHiddenInHierarchy { get; private set; }

    #region StageData

    /// <summary>
    /// Data for the current stage of the current element
    /// </summary>
    public ElementStageData CurrentStageData
    {
        get => JigSingleton<StageManager>.Instance.GetElementDataForCurrentStage(gameObject);
    }

    /// <summary>
    /// Get the stage data for this element, for the given stage
    /// </summary>
    /// <param name="stage">StageData</param>
    /// <returns></returns>
    public ElementStageData GetStageData(StageData stage)
    {
        return JigSingleton<StageManager>.Instance.GetElementDataForStage(gameObject, stage);
    }

    /// <summary>
    /// Get the stage data for this element, for the given stage index
    /// </summary>
    /// <param name="int">Index of stage</param>
    /// <returns></returns>
    public ElementStageData GetStageData(int stageIndex)
    {
        return JigSingleton<StageManager>.Instance.GetElementDataForStage(gameObject, stageIndex);
    }

    #endregion

    public Outline ElementOutline
    {
        get
        {
            if (_elementOutline == null)
            {
                _elementOutline = GetComponent<Outline>();
            }

            return _elementOutline;
        }
    }

    public OutlineColor CurrentOutlineColor
    {
        get
        {
            // A disabled outline reads as None even if a colour is stored.
            if (ElementOutline != null && ElementOutline.enabled == false) return OutlineColor.None;

            if (ElementOutline == null)
            {
                // With no Outline component, an inner parent reports Model and anything else None.
                return IsInnerParent() ? OutlineColor.Model : OutlineColor.None;
            }

            return (OutlineColor)ElementOutline.color;
        }
    }

    /// <summary>
    /// The first group containing this element. Null when it is in none.
    /// </summary>
    public ElementsGroup Group => JigSingleton<GroupManager>.Instance.ElementsGroups.FirstOrDefault(x => x.Contains(this));

    public bool IsGrouped => JigSingleton<GroupManager>.Instance.ElementsGroups.FirstOrDefault(x => x.Contains(this)) != null;

    /// <summary>
    /// Gets the list of actions for the element for the current stage.
    /// </summary>
    /// <param name="useParentIfEmpty">Whether to use the parent elements actions if there are no actions on the
    /// element for this stage</param>
    /// <returns>Tuple of the actions list and whether the element actions were found.</returns>
    public (List<JigActionBase> actions, bool foundElementActions) GetActionsForCurrentStage(
        bool useParentIfEmpty, bool excludeFeatureGated = false)
    {
        return GetActionsForStage(JigSingleton<StageManager>.Instance.CurrentStage, useParentIfEmpty,
            excludeFeatureGated);
    }

    /// <summary>
    /// Gets the list of actions for the element for a given stage.
    /// </summary>
    /// <param name="stageData">The Stage for which the actions are retrieved.</param>
    /// <param name="useParentIfEmpty">
    /// Specifies whether to use the parent element's actions if the current element has no actions
    /// for the given stage.
    /// </param>
    /// <param name="excludeFeatureGated">
    /// If true, filters out actions that are feature-gated for the JIG owner.
    /// </param>
    /// <returns>
    /// A tuple containing the list of actions for the element and a boolean indicating whether
    /// the element actions were found.
    /// </returns>
    public (List<JigActionBase> actions, bool foundElementActions) GetActionsForStage(
        StageData stageData, bool useParentIfEmpty, bool excludeFeatureGated = false)
    {
        List<JigActionBase> actions;
        if (excludeFeatureGated)
        {
            // A missing stage entry or a null action list yields null, not an empty list.
            // IsNullOrEmpty below handles both.
            actions = JigSingleton<StageManager>.Instance.GetElementDataForStage(gameObject, stageData)?.Actions
                ?.Where(a => !a.IsFeatureGatedForJigOwner).ToList();
        }
        else
        {
            actions = JigSingleton<StageManager>.Instance.GetElementDataForStage(gameObject, stageData)?.Actions;
        }
        // Reports only the element's own list, after any feature-gate filtering, even when the
        // parent's actions are returned instead.
        bool foundElementActions = !actions.IsNullOrEmpty();

        // Falls back to the InnerParent's actions only when requested, and only for an element
        // that is not itself an inner parent. The fallback is used when the element's own list is
        // null, empty, or only feature-gated actions.
        if ((!IsInnerParent() && InnerParent != null) && useParentIfEmpty)
        {
            if (actions.IsNullOrEmpty() || actions.All(a => a.IsFeatureGatedForJigOwner))
            {
                actions = JigSingleton<StageManager>.Instance.GetElementDataForStage(InnerParent, stageData)?.Actions;
            }
        }

        return (actions, foundElementActions);
    }

    /// <summary>
    /// Multiple delegates for listening to for the enable state event
    /// </summary>
    public delegate void EnableEventHandler(bool isEnable);

    #region Events

    /// <summary>
    /// Event for when this element is selected
    /// </summary>
    public event SelectionChanged OnSelectionChanged;

    public event ElementDeleted OnElementDeleted;

    public event EnableEventHandler EnableStateEvent;

    #endregion

    protected virtual void Awake()
    {
        // Empty rather than null, so blank-description checks work before any description is set.
        CurrentStageDescription = "";
        DescriptionCanvas = GameObject.FindGameObjectWithTag("DescriptionCanvas");
    }

    protected virtual void Start()
    {
        gameObject.layer = JigSingleton<GameManager>.Instance.JigElementLayerMaskIndex;

        // Records the InnerParent as it stands at Start, before any later re-parenting.
        OriginalInnerParent = InnerParent.JigElement();
        UpdateHiddenInHierarchy();

        EventManager.StartListening("PreviewEffectsChanged", OnPreviewEffectsEvent);
    }
        
    /// <summary>
    /// Show the element and its children. Hold off on this until integrated into everything (if at all)
    /// </summary>
    /// <param name="setHiddenFlag">Whether to save that hiding was done by the user</param>
    public virtual void Show(bool setHiddenFlag)
    {
        // Captured before any change, so a stage load can tell whether this call actually flipped
        // the hierarchy state.
        var wasHiddenInHierarchy = IsHiddenInHierarchy;
        
        if (setHiddenFlag) _isHidden = false;
        // This element updates before its children, because each child computes
        // IsHiddenInHierarchy from its parent's cached value.
        UpdateHiddenInHierarchy();
        
        // Children get false so their own user-set flag is kept. A child the user hid stays hidden
        // in the hierarchy.
        GetChildren(false, false, false, true).ForEach(x => x.Show(false));
        OnVisibilityChanged?.Invoke(_isHidden, IsHiddenInHierarchy);
        
        // This will show and hide the colour picker icon dependent on current stage. (i.e. change icon if no stage bg color)
        JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.RefreshIfVisible();
         
        // We are currently loading a stage, and the visibility is out of sync with its original state.
        if (JigSingleton<StageManager>.Instance.IsLoadingStage && wasHiddenInHierarchy != IsHiddenInHierarchy)
            HiddenStateChanged = !HiddenStateChanged;
    }

    /// <summary>
    /// Hide the element and its children. Hold off on this until integrated into everything (if at all)
    /// </summary>
    /// <param name="setHiddenFlag">Whether to save that hiding was done by the user</param>
    public virtual void Hide(bool setHiddenFlag)
    {
        var wasHiddenInHierarchy = IsHiddenInHierarchy;
        
        if (setHiddenFlag) _isHidden = true;
        UpdateHiddenInHierarchy();
        
        GetChildren(false, false, false, true).ForEach(x => x.Hide(false));
        OnVisibilityChanged?.Invoke(_isHidden, IsHiddenInHierarchy);
        
        JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.RefreshIfVisible();

        // Toggled rather than set, so two opposite changes during one stage load cancel out.
        // OnStageChanged resets it to false.
        if (JigSingleton<StageManager>.Instance.IsLoadingStage && wasHiddenInHierarchy != IsHiddenInHierarchy)
            HiddenStateChanged = !HiddenStateChanged;
    }

    /// <summary>
    /// Check the hidden state of this element, or of a parent element.
    /// </summary>
    private void UpdateHiddenInHierarchy()
    {
        // Reads only the immediate parent's cached value. Parents must be updated before children
        // for the result to be right.
        IsHiddenInHierarchy = _isHidden || (transform.parent != null && transform.parent.TryGetComponent(out JigElement elementParent) && elementParent.IsHiddenInHierarchy);
    }

    /// <summary>
    /// Gets whether this element is in the camera's view.
    /// </summary>
    /// <param name="camera">The camera in question.</param>
    /// <returns></returns>
    public bool IsInView(Camera camera)
    {
        if (camera == null)
        {
            return false;
        }
        var position = camera.WorldToScreenPoint(transform.position);
        // z > 0 means the point is in front of the camera. The lower bound is ScreenBottom rather
        // than 0, so points below it count as out of view. Only the pivot position is tested, not
        // the bounds.
        return position.z > 0f && position.x > 0f &&
               position.x < Screen.width &&
               position.y > JigSingleton<UIController>.Instance.ScreenBottom &&
               position.y < Screen.height;
    }
    
    public string GetDisplayName()
    {
        // Prefer an explicitly-set display name for the mesh, falling back to the
        // element name, or the model name for an inner parent.
        if (JigMesh != null && !string.IsNullOrEmpty(JigMesh.DisplayName))
            return JigMesh.DisplayName;
        
        if (!IsInnerParent())
            return SimpleName;
        return JigModel?.ModelName;
    }

    /// <summary>
    /// Gets all the children for this element. This will only return child elements belonging to the same model.
    ///
    /// NOTE: Elements that have had children assigned then the child to have moved to another
    /// model will show up in this list.
    /// </summary>
    /// <param name="includeSelf"></param>
    /// <returns></returns>
    public JigElement[] GetOriginalChildren(bool includeSelf = false)
    {
        if (includeSelf)
        {
            // Filters by ModelUID, so elements from other models parented under this one are
            // excluded.
            return gameObject.GetComponentsInChildren<JigElement>()
                .Where(child => child.ModelUID == ModelUID).ToArray();
        }
            
        return gameObject.GetComponentsInChildrenOnly<JigElement>()
            .Where(child => child.ModelUID == ModelUID).ToArray();
    }

    public List<JigElement> GetChildren(bool includeInactive = false, bool recursive = true, bool includeSelf = false, bool includeDeleted = true)
    {
        return GetChildren<JigElement>(includeInactive, recursive, includeSelf, includeDeleted);
    }

    public List<T> GetChildren<T>(bool includeInactive = false, bool recursive = true, bool includeSelf = false,
        bool includeDeleted = true) where T : JigElement
    {
        var children = new List<T>();
        if (includeSelf)
        {
            // Unity's GetComponentsInChildren always recurses and includes this object, so
            // recursive is ignored on this path.
            children = gameObject.GetComponentsInChildren<T>(includeInactive).ToList();
        }
        else
        {
            children = gameObject.GetComponentsInChildrenOnly<T>(includeInactive, recursive);
        }

        if (!includeDeleted)
        {
            // Keeps only elements that the current stage contains.
            return children.Where(e => JigSingleton<StageManager>.Instance.CurrentStageHasElement(e)).ToList();
        }

        return children;
    }

    /// <summary>
    /// Determines if the JigElement matches the data provided.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public virtual bool IsMatchingData(ElementToDataMap dataMap)
    {
        return SimpleName == dataMap.ElementUniqueName.NamePart() &&
               ModelUID == dataMap.ModelUID;
    }

    private void OnPreviewEffectsEvent(object obj1, object obj2)
    {
        // Reset spin effect when effects preview is turned off
        if (!(bool)obj1)
        {
            ResetSpinEffect();
        }
    }

    public void ResetSpinEffect()
    {
        var stageData = CurrentStageData;
        if (stageData != null)
        {
            transform.localRotation = stageData.Rotation;
        }
        else
        {
            Debug.LogWarningFormat("[JigElement] ResetSpinEffect - Retrieved null data for current stage");
            
            // Without stage data the rotation falls back to identity.
            transform.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Get the centre point that the object should spin around by default
    /// </summary>
    /// <returns></returns>
    protected virtual Vector3 GetSpinCenter()
    {
        return transform.position;
    }

    protected virtual void Update()
    {
        // Spins only while previewing or while effects are shown globally. Update always uses the
        // local mode.
        if (IsSpinning && IsPreviewingSpin)
        {
            Spin(SpinAxis, SpinSpeed, false);
        }
    }

    /// <summary>
    /// Gets mesh UID (GUID) and mesh name from this game object
    /// </summary>
    /// <returns></returns>
    public GuidToMeshNameMap GetGuidAndName()
    {
        // Splits at the first underscore only, so the name keeps any later underscores. Example:
        // "<guid>_Left_Wheel" gives the name "Left_Wheel". Rename writes this same form.
        var parts = gameObject.name.Split(new[] { '_' }, 2);

        // Already handled upon establishing jigObject.
        if (JigUtilities.TryParseGuid(parts[0], out Guid guid))
        {
            return new GuidToMeshNameMap
            {
                UID = guid.ToString(),
                Name = parts[1]
            };
        }

        // Already handled upon establishing jigObject.
        return new GuidToMeshNameMap
        {
            UID = guid.ToString(),
            Name = null
        };
    }

    /// <summary>
    /// Gives the jigElement a new guid and renames the gameobject
    /// </summary>
    /// <param name="newUID"></param>
    public void Rename(string newUID)
    {
        // Writes the "<UID>_<SimpleName>" form that GetGuidAndName parses.
        gameObject.name = newUID + "_" + SimpleName;
        UID = newUID;
    }

    /// <summary>
    /// Translates the element up to allow for a true centre position.
    /// </summary>
    public void AdjustForCentreOffset()
    {
        // May want to find bottom of collider if using colliders. Here we are using the renderer's
        // bounding box to account for attached objects.
        // On some phones, this was failing with a ghost element.  Added the Active check so it isn't a hard error.
        foreach (var renderer in GetComponentsInChildren<Renderer>(false))
        {
            // Only the first enabled renderer counts. The element rises by half that renderer's
            // world height. Example: bounds 2 units tall give extents.y of 1, so the element moves
            // up 1 unit.
            if (renderer.enabled)
            {
                var normalOffsetUp = renderer.bounds.extents.y;
                transform.position += new Vector3(0, normalOffsetUp, 0);
                return;
            }
        }
    }
        
    public void RefreshOutline()
    {
        SetOutline(CurrentOutlineColor);
    }

    /// <summary>
    /// Try and set the outline color of either the Element's associated Outline component or set the outline 
    /// </summary>
    /// <param name="color">The desired outline color</param>
    /// <param name="setChildren">Whether to make changes for children.</param>
    public virtual void SetOutline(OutlineColor color, bool setChildren = true)
    {
        // Auto is resolved here, so children receive a concrete colour rather than resolving Auto
        // themselves.
        if (color == OutlineColor.Auto)
        {
            if (IsGrouped)
            {
                color = OutlineColor.Group;
            }
            else if (IsInnerParent() || IsSingleObjectModel())
            {
                color = OutlineColor.Model;
            }
            else
            {
                color = OutlineColor.Part;
            }
        }
          
        if (setChildren)
        {
            var originalChildren = GetOriginalChildren(false);
            if (originalChildren != null && originalChildren.Length != 0)
            {
                foreach (var child in originalChildren)
                {
                    if (child == null) continue;
                    // Children get setChildren false, so each one updates only its own outline and
                    // the hierarchy is not walked again from every level.
                    child.SetOutline(color, false);
                }
            }
        }

        // Inner parents only forward the colour. Their own Outline component is never changed
        // here.
        if (IsInnerParent()) return;

        if (ElementOutline != null)
        {
            // An unselected element asked for None gets SubPart instead, which leaves its outline
            // enabled. Only a selected element can have it switched off this way.
            if (color == OutlineColor.None && !IsSelected) color = OutlineColor.SubPart;
            ElementOutline.color = (int)color;
            ElementOutline.enabled = color != OutlineColor.None;
        }
    }

    /// <summary>
    /// Duplicates this JigElement and returns the resultant object.
    /// </summary>
    /// <param name="keepUID">if true, the UID of the JigElement object will be the same as this instance.</param>
    /// <returns>A new game object that is a duplicate of this element on all remote hosts</returns>
    public GameObject Duplicate(bool keepUID = false)
    {
        // Copies the whole hierarchy. Import handles and elements of source and copy are paired by
        // index, which relies on GetComponentsInChildren returning both hierarchies in the same
        // order.
        GameObject newObject = Instantiate(gameObject);

        // Link each GLB import handle of the copy to the matching handle of the original,
        // so the copy shares the original's imported meshes.
        var sourceHandles = gameObject.GetComponentsInChildren<GltfImportHandle>(true);
        var cloneHandles = newObject.GetComponentsInChildren<GltfImportHandle>(true);
        // When the counts differ, no handles are paired at all. The error is logged and
        // duplication carries on.
        if (sourceHandles.Length == cloneHandles.Length)
        {
            for (int i = 0; i < cloneHandles.Length; i++)
            {
                cloneHandles[i].ShareImportFrom(sourceHandles[i]);
            }
        }
        else
        {
            Debug.LogError("[JigElement.Duplicate] GltfImportHandle count mismatch " +
                $"(original {sourceHandles.Length}, copy {cloneHandles.Length}); GLB import not shared " +
                "— duplicate may lose its meshes if the original is deleted.");
        }
        
        // We need to make every child with the same ID
        var elementList = newObject.GetComponentsInChildren<JigElement>();
        var originalList = gameObject.GetComponentsInChildren<JigElement>();
        // Every element in the copy, nested ones included, is renamed and registered with the
        // ElementManager. With keepUID the copy reuses the original UIDs; otherwise each element
        // gets a new GUID.
        for (var i = 0; i < elementList.Length; i++)
        {
            string UUID;
            if (keepUID)
            {
                UUID = originalList[i].UID;
            }
            else
            {
                UUID = Guid.NewGuid().ToString();
            }
            
            elementList[i].Rename(UUID);
            // Unity does not serialize private fields or auto-property backing fields, so
            // Instantiate does not carry them over. The description and hidden flag are copied by
            // hand.
            elementList[i].CurrentStageDescription = originalList[i].CurrentStageDescription;
            elementList[i]._isHidden = originalList[i]._isHidden;
            // Recomputed after the flag is set, because it depends on the copy's own parent.
            elementList[i].UpdateHiddenInHierarchy();
            // The copy starts with its own empty map of original material properties, separate
            // from the source's.
            elementList[i]._originalProperties = new Dictionary<(StageData, int), JigMaterialData>();
            JigSingleton<ElementManager>.Instance.JigElements.Add(elementList[i]);
            
            // If this has an action shader we don't want it transferring to any new elements
            if(elementList[i] is RenderedElement jigRenderedElement)
                jigRenderedElement.ToggleActionShader(false);
        }
        
        return newObject;
    }

    /// <summary>
    /// Gets the JigModel assigned to this JigElement.
    /// </summary>
    /// <returns></returns>
    public JigModel GetJigModel()
    {
        return JigSingleton<DataManager>.Instance.JigData.JigModelData.Model(ModelUID);
    }

    /// <summary>
    /// Determines if this model is a model with a single object only.
    /// </summary>
    /// <returns></returns>
    public bool IsSingleObjectModel()
    {
        if (IsInnerParent())
        {
            // Counts child elements including inactive ones. Zero or one counts as a single
            // object.
            return gameObject.GetComponentsInChildrenOnly<JigElement>(true).Count <= 1;
        }

        // Expects a parent transform to exist. If that parent is not an element, the result is
        // false.
        if (!transform.parent.TryGetComponent(out JigElement parentElement)) return false;

        // A TextElement under an element always counts as a single object.
        if (this is TextElement) return true;

        // Otherwise true only when the parent is an inner parent with exactly one child transform,
        // and that child has no children of its own.
        return parentElement.IsInnerParent() && parentElement.transform.childCount == 1 && parentElement.transform.GetChild(0).childCount == 0;
    }

    public bool IsInnerParent()
    {
        return gameObject.IsInnerParent();
    }

    /// <summary>
    /// Tries to get the TextElement child for this element. (NOTE: As of building with json v2.3.1, JigTexts have their own TextElement.)
    /// </summary>
    /// <param name="textElement"></param>
    /// <returns></returns>
    public bool TryGetTextElement(out TextElement textElement)
    {
        textElement = GetComponentInChildren<TextElement>();
        return textElement != null;
    }

    /// <summary>
    /// Add a child to the element data
    /// </summary>
    /// <param name="child"></param>
    public void AddChild(GameObject child)
    {
        // Creation of a new JigElement has not gone through init yet
        if (ChildObjects == null)
        {
            ChildObjects = new List<GameObject>();
        }

        ChildObjects.Add(child);
    }

    /// <summary>
    /// Remove a child from the element data
    /// </summary>
    /// <param name="child">child to remove</param>
    public void RemoveChild(GameObject child)
    {
        // Creation of a new JigElement has not gone through init yet
        if (ChildObjects == null)
        {
            return;
        }

        ChildObjects.Remove(child);
    }

    /// <summary>
    /// Sets the parent for this JigElement. Moves this element into targetParent position relative hierarchy and
    /// it's parental postition.
    /// </summary>
    /// <param name="targetParent">The target parent JigElement for this element to be parented onto</param>
    public void SetParentElement(GameObject targetParent)
    {
        // The scene root is never re-parented.
        if (this is SceneRootElement) {
            return;
        }

        // A null target re-applies the current parent. InnerParent and visibility below are still
        // refreshed.
        if (targetParent == null)
        {
            targetParent = transform.parent.gameObject;
        }
        
        // Thou shalt not parent yourself as such!
        if (targetParent.transform.parent == transform)
        {
            Debug.Log("Parenting advice: Your future dad's dad is yourself. so no. Disconnect before you start breeding monsters.");
            // Only a direct child of this element is caught here. It moves out to its InnerParent,
            // or to the scene root, before this element is placed under it.
            RemoveChild(targetParent);
            if (targetParent.GetComponent<JigElement>().InnerParent != null)
            {
                targetParent.transform.SetParent(targetParent.GetComponent<JigElement>().InnerParent.transform);
            }
            else
            {
                targetParent.transform.SetParent(JigSingleton<GameManager>.Instance.RootParent.transform);
            }
        }

        // attach to the root element if root is selected
        if (targetParent == JigSingleton<GameManager>.Instance.RootParent && InnerParent != null)
        {
            // Choosing the root means the model's own inner parent when the element belongs to
            // one.
            targetParent = InnerParent;
        }
        
        transform.SetParent(targetParent.transform);

        // A failed SetParent only logs. The later steps still run against whatever parent the
        // transform has.
        if (transform.parent != targetParent.transform)
        {
            Debug.Log("Parent couldn't be set!");
        }
        
        if (JigSingleton<GameManager>.Instance.IsParenting)
        {
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.SetParentingButtonIcon(true);
        }
        
        if (transform.parent.gameObject != JigSingleton<GameManager>.Instance.RootParent)
        {
            // A parent without an InnerParent is itself the model root, so it becomes this
            // element's InnerParent. Under RootParent, InnerParent keeps its previous value.
            var parentInnerParent = transform.parent.gameObject.JigElement().InnerParent;
            InnerParent = parentInnerParent == null ? transform.parent.gameObject : parentInnerParent;
        }

        if (transform.parent.TryGetComponent(out JigElement parentElement))
        {
            // Visibility follows the new parent. Show is skipped for an element the user hid
            // itself.
            if (parentElement.IsHiddenInHierarchy && !IsHiddenInHierarchy)
            {
                Hide(false);
            }
            else if (!parentElement.IsHiddenInHierarchy && IsHiddenInHierarchy && !IsHiddenSelf)
            {
                Show(false);
            }
        }
        
        EventManager.TriggerEvent(Events.ParentChanged, gameObject, null);
    }

    /// <summary>
    /// Removes all parent and child relations for this element, setting parent to the root element.
    /// </summary>
    public void DisconnectChildren()
    {
        // Set parent to the root element
        foreach (var element in JigSingleton<ElementManager>.Instance.JigElements.Where(e => e.ParentObject == gameObject))
        {
            // Passing RootParent sends children that have an InnerParent to that InnerParent
            // instead, through the redirect in SetParentElement.
            element.SetParentElement(JigSingleton<GameManager>.Instance.RootParent);
        }
    }

    /// <summary>
    /// Gets all of the child elements of this GameObject and its children, and children of that, ad infinitum.
    /// This won't put the child's "InnerParent" into the list
    /// </summary>
    /// <param name="list">Save childrens' list</param>
    public void AddChildrenToList(ref List<JigElement> list)
    {
        foreach (Transform childTransform in transform)
        {
            var childObject = childTransform.gameObject;

            // Objects named "gizmoEmpty" and their subtrees are skipped. Every other child is
            // expected to carry a JigElement.
            if (childObject.name == "gizmoEmpty") continue;
            
            list.Add(childObject.GetComponent<JigElement>());
            childObject.GetComponent<JigElement>().AddChildrenToList(ref list);
        }
    }

    /// <summary>
    /// Turns on the popup toolbar for this element.
    /// </summary>
    public void TurnOnToolbar()
    {
        JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.Show(transform.gameObject);
    }

    /// <summary>
    /// Assigns a description to this element.
    /// </summary>
    /// <param name="description"></param>
    public void SetDescription(string description)
    {
        if (IsSingleObjectModel())
        {
            // For a single-object model with children, only the first child receives the
            // description. This element's own value stays unchanged.
            if (transform.childCount >= 1)
            {
                if (transform.GetChild(0).TryGetComponent(out JigElement childObject))
                {
                    childObject.SetDescription(description);
                }
            }
            else
            {
                CurrentStageDescription = description;
                // A blank or whitespace description removes the panel instead of showing empty
                // text. CurrentStageDescription still keeps the blank value.
                if (String.IsNullOrWhiteSpace(description))
                {
                    DestroyDescriptionPanel();
                    return;
                }
                
                if (DescriptionPanelController != null)
                {
                    DescriptionPanelController.SetDescriptionLabelText(description);
                }
            }
        }
        else if (IsInnerParent())
        {
            // Inner parents store nothing themselves. Every active child element receives the
            // description.
            var childList = gameObject.GetComponentsInChildrenOnly<JigElement>(false, true);
            if (childList != null && childList.Count > 0)
            {
                foreach (var childElement in childList)
                {
                    if (childElement == null) continue;
                    childElement.SetDescription(description);
                }
            }
        }
        else
        {
            CurrentStageDescription = description;
            if (String.IsNullOrWhiteSpace(description))
            {
                DestroyDescriptionPanel();
                return;
            }

            if (DescriptionPanelController != null)
            {
                DescriptionPanelController.SetDescriptionLabelText(description);
            }
        }
    }

    public void CreateDescriptionPanel()
    {
        // At most one panel per element, and none for a blank description.
        if (DescriptionPanelController != null) return;
        if (String.IsNullOrWhiteSpace(CurrentStageDescription)) return;
        
        // Parented under the DescriptionCanvas found in Awake.
        DescriptionPanelController = Instantiate(JigSingleton<GameManager>.Instance.PRFB_ElementDescriptionPanel, transform.position, Quaternion.identity, DescriptionCanvas.transform).GetComponent<DescriptionPanelController>();
        DescriptionPanelController.SetDescriptionPanel(this);
    }

    public void DestroyDescriptionPanel()
    {
        if (DescriptionPanelController == null) return;
        // The anchor is cleared first because Destroy only takes effect at the end of the frame.
        // Until then the panel would still point at this element.
        DescriptionPanelController.AnchorElement = null;
        Destroy(DescriptionPanelController.gameObject);
        DescriptionPanelController = null;
    }

    /// <summary>
    /// Sets the origin of the mesh.
    /// </summary>
    /// <param name="origin">The difference in origin to be set.</param>
    /// <param name="rebakeCollider"></param>
    public void SetOrigin(Origin origin, bool rebakeCollider)
    {
        // An all-zero offset with no rotation leaves the element unchanged.
        if (origin.Position == Vector3.zero && origin.Rotation.IsNoneOrIdentity())
        {
            return;
        }

        if (this is EmptyElement)
        {
            // Empty elements have no mesh, so the transform moves instead. The offset is scaled
            // per axis by localScale: origin (1, 0, 0) with scale (2, 2, 2) moves 2 units.
            transform.position += Vector3.Scale(origin.Position, transform.localScale);
            transform.rotation *= origin.Rotation;
        }
        else if (TryGetComponent(out MeshFilter meshFilter))
        {
            meshFilter.SetMeshOrigin(origin, rebakeCollider);
        }
        else
        {
            Debug.LogError("Tried to set the elements origin but there was no mesh and the object was not an EmptyElement.");
        }
    }

    /// <summary>
    /// Moves the pivot without moving anything the user sees. The transform shifts by the
    /// translation and rotation, while child elements and mesh vertices shift back by the same
    /// amount. Stage data changes on every stage, so all stages stay consistent. A zero translation
    /// with no rotation returns at once.
    /// </summary>
    public void ModifyPivot(Vector3 translation, Quaternion rotation, bool setData = true)
    {
        if (translation == Vector3.zero && rotation.IsNoneOrIdentity())
        {
            return;
        }

        // Snapshot of the pivot before this call changes it, so the translation below is converted
        // using the old pivot space.
        var currentPivot = new Pivot
        {
            Position = JigMesh.Pivot?.Position ?? Vector3.zero,
            Rotation = JigMesh.Pivot?.Rotation ?? Quaternion.identity
        };

        // Only the stored pivot data depends on setData. The transform, child and mesh changes
        // below run either way.
        if (setData)
        {
            // this is the world Transform value of the pivot point
            JigMesh.Pivot ??= new Pivot();

            if (translation != Vector3.zero)
            {
                var translationInPivotSpace =
                    translation.TransformDirectionToSpace(currentPivot.GetPivotToOriginMatrix());
                
                JigMesh.Pivot.Position += translationInPivotSpace;
            }

            if (!rotation.IsNoneOrIdentity())
            {
                JigMesh.Pivot.Rotation = JigMesh.Pivot.Rotation * rotation;
            }
        }

        // Transform.Translate moves along local axes without applying scale, so the offset is
        // scaled by lossyScale first. Example: translation (1, 0, 0) with lossyScale (2, 2, 2)
        // moves the element 2 units along its local x.
        var translationInLocalSpace = Vector3.Scale(translation, transform.lossyScale);
        var rotationInInverseLocalSpace = Quaternion.Inverse(rotation);

        var children = new List<(Transform child, Transform parent)>();

        // Walks backwards because each child is detached inside the loop, which removes it from
        // this transform's child list. Going from the end keeps the remaining indices valid.
        for (var i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i);

            if (child == transform) continue;
            // Children without a JigElement stay attached and move with this element.
            if (child.GetComponent<JigElement>() == null) continue;

            // Save child's original parent
            children.Add((child, child.transform.parent));

            // Remove the child from the hierarchy
            child.transform.SetParent(null, true);

            // Undo the movement for this element's children
            JigSingleton<DataManager>.Instance.JigData.JigStageData.TranslateOnAllStage(child.gameObject, -translation, true);
            
            // now doing the exact opposite as we are rotating this element
            rotationInInverseLocalSpace.ToAngleAxis(out var angle, out var axis);
            // Each child gets the negative translation and the inverse rotation on all stages, so
            // after re-parenting it sits where it was before the pivot moved.
            JigSingleton<DataManager>.Instance.JigData.JigStageData.RotateAroundOnAllStage(child.gameObject, Vector3.zero, axis, angle);
        }

        if (translation != Vector3.zero)
        {
            transform.Translate(translationInLocalSpace);

            JigSingleton<DataManager>.Instance.JigData.JigStageData.TranslateOnAllStage(gameObject, translation, false);
        }

        if (!rotation.IsNoneOrIdentity())
        {
            transform.localRotation *= rotation;

            JigSingleton<DataManager>.Instance.JigData.JigStageData.RotateOnAllStage(gameObject, rotation);
        }

        // Reattached with world position kept, so the children do not inherit the move just
        // applied to this element.
        foreach (var pair in children)
        {
            pair.child.transform.SetParent(transform, true);
        }

        // Inner parents and elements without a MeshFilter have no vertices to counter-shift, and
        // they leave the undo history untouched.
        if (IsInnerParent() || !TryGetComponent(out MeshFilter meshFilter))
        {
            return;
        }

        // Move the mesh's actual vertices by the inverse amount.
        var pivotTransform = transform.TransformDirection(translation);
        var meshTranslation = transform.InverseTransformDirection(pivotTransform);
        // Vertices get the inverse of the pivot move, so the rendered shape stays in place while
        // the origin moves.
        meshFilter.ModifyMeshVertices(-meshTranslation, rotationInInverseLocalSpace, true);

        // Undo history is cleared once the mesh vertices have been rewritten.
        JigSingleton<HistoryManager>.Instance.ClearHistory();
    }

    public void TranslatePivot(Vector3 translation, bool setData)
    {
        ModifyPivot(translation, Quaternion.identity, setData);
    }

    public void RotatePivot(Quaternion rotation, bool setData)
    {
        ModifyPivot(Vector3.zero, rotation, setData);
    }

    public virtual void CompleteAllTweens(bool withCallbacks)
    {
        transform.DOComplete(withCallbacks);
        var renderedElement = transform.GetComponent<RenderedElement>();
        // Reading Renderer.material gives the renderer its own material instance if it has none.
        renderedElement?.Renderer.material.DOComplete(withCallbacks);
        LoadStageSeq?.Complete(withCallbacks);
    }

    public virtual bool IsTweening()
    {
        return DOTween.IsTweening(gameObject.transform);
    }

    public void StartSpinning(Vector3 axis, float speed)
    {
        SpinSpeed = speed;
        SpinAxis = axis;
        IsSpinning = true;
    }
    
    public IEnumerator StartSpinningWithDelay(Vector3 axis, float speed, float delayInSeconds)
    {
        // Stops first, so the element stays still during the wait.
        StopSpinning();

        // wait for delay
        yield return new WaitForSeconds(delayInSeconds);
        
        StartSpinning(axis, speed);
    }

    public void StopSpinning()
    {
        if (IsSpinning)
            IsSpinning = false;
    }

    /// <summary>
    /// Rotates the transform around the axis.
    /// </summary>
    /// <param name="axis">The axis to rotate around.</param>
    /// <param name="speed">The rotational speed.</param>
    /// <param name="world">Whether to rotate around the world, or just internally.</param>
    protected void Spin(Vector3 axis, float speed, bool world)
    {
        if (world)
        {
            Vector3 center = GetSpinCenter();
            transform.RotateAround(center, axis, Time.deltaTime * speed);
        }
        else
        {
            // Local mode turns by -speed about the axis in world space through the pivot. World
            // mode turns by +speed around GetSpinCenter. Speed is in degrees per second: 90 at 60
            // fps is 1.5 degrees per frame.
            transform.Rotate(axis, Time.deltaTime * -speed, Space.World);
        }
    }

    /// <summary>
    /// Sets the auto spin speed and axis
    /// </summary>
    /// <param name="axis"></param>
    /// <param name="speed"></param>
    public void SetAutoSpin(Vector3 axis, float speed)
    {
        ElementStageData elementStage = CurrentStageData;
        elementStage.AutoSpinAxis = axis;
        elementStage.AutoSpinSpeed = speed;
        // A speed below 0.0001 in magnitude, or a zero axis, cancels the spin. Axis and speed are
        // still written first, and CancelAutoSpin then sets the speed to 0.
        if (Math.Abs(speed) < 0.0001 || axis.IsZero())
        {
            CancelAutoSpin();
        }
        else
        {
            elementStage.AutoSpinOnThisStage = true;
            StartSpinning(axis, speed);
        }
    }

    /// <summary>
    /// Cancels the auto spin
    /// </summary>
    public void CancelAutoSpin()
    {
        ElementStageData elementStage = CurrentStageData;
        elementStage.AutoSpinOnThisStage = false;
        elementStage.AutoSpinSpeed = 0;
        // Snaps back to the stage rotation, so rotation built up by spinning is discarded.
        transform.localRotation = elementStage.Rotation;
        IsSpinning = false;
        SpinSpeed = 0;
    }

    public Vector3 GetMeshCenter()
    {
        if (TryGetComponent(out MeshFilter meshFilter) && meshFilter.sharedMesh != null)
        {
            // Find the true center of the mesh
            var bounds = meshFilter.sharedMesh.bounds;

            // Not sure why we zeroed-out axes with zero extents, but doing this to account for objects that fall 
            // out of the accepted version range- since center readings will be zero.
            if (DataManager.JigMetaData.FormatVersionAtCreation < 9.3f)
            {
                // For jigs created with a format below 9.3, an axis with zero extent reports 0
                // instead of the bounds centre. Example: centre (0.5, 2, 0.4) with extents (1, 0,
                // 0.3) returns (0.5, 0, 0.4).
                return new Vector3(bounds.extents.x == 0 ? 0 : bounds.center.x,
                    bounds.extents.y == 0 ? 0 : bounds.center.y,
                    bounds.extents.z == 0 ? 0 : bounds.center.z);
            }

            return bounds.center;
        }

        // Elements without a MeshFilter or mesh report zero.
        return Vector3.zero;
    }

    // Set when DetachFromManagers has run, so OnDestroy doesn't double-run the cleanup.
    private bool _detached;

    /// <summary>
    /// Unhook this JigElement from all event listeners and managers, remove its description
    /// panel and selection state. Idempotent.
    /// </summary>
    public void DetachFromManagers()
    {
        // Runs once. A second call, including the one from OnDestroy, returns here.
        if (_detached) return;
        _detached = true;

        // Remove from all event listeners
        EventManager.StopListening("PreviewEffectsChanged", OnPreviewEffectsEvent);

        // Tell toolbar to delete itself.
        if (JigSingleton<UIController>.Instance != null && JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController != null)
        {
            // Reached only when the UIController and toolbar still exist, since they may already
            // be gone while the scene is torn down.
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.Detach();
        }

        // Remove the description panel if it exists.
        DestroyDescriptionPanel();

        // Remove selection and management.
        if (JigSingleton<SelectionManager>.Instance != null)
        {
            if (IsSelected)
            {
                JigSingleton<SelectionManager>.Instance.UnselectElement(gameObject, false, true);
            }

            JigSingleton<ElementManager>.Instance.JigElements.Remove(this);
        }

        if (JigSingleton<StageManager>.Instance != null)
            JigSingleton<StageManager>.Instance.RemoveElement(gameObject);
    }

    /// <summary>
    /// Destroy all events and references when this element is destroyed from the hierarchy.
    /// </summary>
    protected virtual void OnDestroy()
    {
        DetachFromManagers();
    }

    /// <summary>
    /// Call from the PositionHandle (or wherever click is detected). Control's JigObject within.
    /// </summary>
    public void OnTapped(Vector3 hitPosition)
    {
        // The description popup is suppressed during a tutorial. Behaviours and actions still
        // fire.
        if (!JigSingleton<UIController>.Instance.TutoController.IsTutorial)
        {
            CreateDescriptionPanel();
            if (DescriptionPanelController != null)
            {
                DescriptionPanelController.ShowDescriptionBriefly(true);
            }
        }

        JigSingleton<BehaviourManager>.Instance.OnElementTapped(TargetName);
        
        // Actions run only once the jig is placed and the current stage holds this element.
        if (JigSingleton<ARManager>.Instance.IsJigPlaced)
        {
            // Uses the InnerParent's actions when this element has none usable, and leaves out
            // feature-gated ones.
            if (JigSingleton<StageManager>.Instance.CurrentStage.Elements != null 
                && JigSingleton<StageManager>.Instance.CurrentStage.Elements
                    .ContainsKey(gameObject))
            {
                // Find the actions that need to be run for the current element
                List<JigActionBase> actions = GetActionsForCurrentStage(true, true).actions;
    
                // Loop actions, run and delete one time actions
                foreach (var action in actions)
                {
                    if (action == null)
                        continue;

                    var triggeredBy = SimpleName;

                    // Only actions with effectively no delay, under 0.01 s, are run from here.
                    if (action.Delay < 0.01f)
                        action.Run(triggeredBy);

                    // NOTE: In the case where the only action in the list is a jig link, we don't shoot a raycast. The reason for this
                    // is if we did, then after the link is triggered because its async, this raycast would gather the 
                    // element of the previous model and trigger its actions.
                    if (actions.Count == 1 && action is GoToJigAction)
                    {
                        continue;
                    }

                    // A click ray is cast once per action in the list, except when the list is a
                    // single GoToJigAction.
                    CastClickRay();
                }
            }
        }
    }

    /// <summary>
    /// Shoot a raycast through the parent's Transform, seeking an element.
    /// </summary>
    public virtual void CastClickRay()
    {
        
    }

    /// <summary>
    /// On Tapped and Held...
    /// </summary>
    public void OnLongPressed()
    {
        Debug.Log("LongPressed!");
    }

    /// <summary>
    /// Called when this script is enabled, though it will also be called whenever the gameObject is not active.
    /// </summary>
    protected virtual void OnEnable()
    {
        EnableStateEvent?.Invoke(true);
        EventManager.StartListening(Events.ElementUnSelected, OnElementUnSelected);
        EventManager.StartListening(Events.StageChanged, OnStageChanged);
    }

    /// <summary>
    /// Called when this script is disabled, though it will also be called whenever the gameObject is not active.
    /// </summary>
    protected virtual void OnDisable()
    {
        EnableStateEvent?.Invoke(false);
        // Disabling hides the outline. OnEnable does not turn it back on.
        if (ElementOutline != null)
        {
            ElementOutline.enabled = false;
        }
        EventManager.StopListening(Events.ElementUnSelected, OnElementUnSelected);
        EventManager.StopListening(Events.StageChanged, OnStageChanged);
    }

    private void OnStageChanged(object target, object data)
    {
        // HiddenStateChanged tracks changes within one stage load and starts over on each stage
        // change.
        HiddenStateChanged = false;
    }
    
    private void OnElementUnSelected(object target, object data)
    {
        if (IsPreviewingSpin)
        {
            // Goes through the setter, so the preview rotation is reset.
            IsPreviewingSpin = false;
        }
    }

    /// <summary>
    /// Sets or unsets the display of the description to be on or off
    /// </summary>
    /// <param name="isOn">Whether the description should be on.</param>
    public void SetDescriptionAlwaysOn(bool isOn)
    {

        // Inner parents forward to their children in the current stage and never set their own
        // flag.
        if (IsInnerParent())
        {
            var childList = GetChildren(true, true, false, false);
            if (childList != null && childList.Count > 0)
            {
                foreach (var childElement in childList)
                {
                    if (childElement == null) continue;
                    childElement.SetDescriptionAlwaysOn(isOn);
                }
            }
            return;
        }
        
        IsDescriptionAlwaysOn = isOn;
    }

    /// <summary>
    /// Enables or disables the actual description display of the element.
    /// </summary>
    /// <param name="isOn">Whether the description should be visible.</param>
    public void SetDescriptionPanelActive(bool isOn)
    {
        if (isOn)
        {
            CreateDescriptionPanel();
        }

        if (DescriptionPanelController == null)
        {
            return;
        }
        
        DescriptionPanelController.SetPermanentStageDescription(isOn);
    }

    /// <summary>
    /// Sets whether to always show the element's description in the scene based on whether its assigned stageData 
    /// says to
    /// </summary>
    public void SetPermanentLabelVisible(bool visible, bool fadeOutImmediately = false)
    {
        if (IsInnerParent())
        {
            // An inner parent of a multi-object model does nothing here.
            if (!IsSingleObjectModel()) return;
            var children = GetChildren(true, true, false, false);
            foreach (var childElement in children)
            {
                if (childElement == null) continue;
                childElement.SetPermanentLabelVisible(visible, fadeOutImmediately);
            }

            return;
        }

        if (visible)
        {
            CreateDescriptionPanel();
        }

        if (DescriptionPanelController == null)
        {
            return;
        }
        
        if (visible)
        {
            DescriptionPanelController.TurnOnPermanentDescription();
        }
        else if (!IsDescriptionAlwaysOn)
        {
            // Reached only when the description is not set always on. An immediate fade uses zero
            // duration.
            if (fadeOutImmediately)
            {
                DescriptionPanelController.FadeOut(true, 0);
            }
            else
            {
                DescriptionPanelController.TurnOffPermanentDescription();
            }
        }
    }
}
