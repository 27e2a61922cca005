/*
 * Keeps the list of selected scene elements and updates it from clicks and taps (polled in
 * Update), lasso strokes drawn on screen, long-press events, and direct calls from other code.
 * CurrentMode picks click or lasso handling, and CurrentSelectiontype decides whether a click
 * takes a single part or its inner parent. Selection and removal go through SelectElements and
 * UnselectElements. These expand groups, set outlines, labels and the toolbar, recompute
 * MovableElements and place an invisible pivot object for the gizmo. Unselecting with willReselect
 * set skips the teardown and the change event, so a following SelectElements call can rebuild
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

/// <summary>
/// The LineRenderer draws the lasso stroke: Awake fetches it, AddPoint appends positions to it, and
/// the end of a stroke empties it.
/// </summary>
[RequireComponent(typeof (LineRenderer))]
public class SelectionManager : JigSingleton<SelectionManager>
{
  /// <summary>
  /// When false, Update returns at once and long presses are ignored, but direct Select and
  /// Unselect calls still work.
  /// </summary>
  public bool SelectionEnable = true;
  /// <summary>
  /// Order matters: the first entry is SelectedElement and drives the gizmo size and toolbar after
  /// a selection, while UnselectElements gives the toolbar to the last entry.
  /// </summary>
  public List<GameObject> SelectedElements;
  /// <summary>
  /// The selection with children dropped when their parent is also selected, then adjusted for
  /// whole models by ElementManager; these transforms are handed to the gizmo.
  /// </summary>
  public List<GameObject> MovableElements;
  /// <summary>
  /// Collider object of the last clicked element outside multi-select; ChangeSelectionType uses it
  /// to choose which part or parent to switch to.
  /// </summary>
  public GameObject ElementHit;
  private Vector2 _mousePos;
  /// <summary>
  /// Lasso polygon in screen pixels, rebuilt on each stroke and tested by IsPointInPolygon.
  /// </summary>
  private List<Vector2> _points = new();
  private LineRenderer _lassoLineRenderer;
  /// <summary>
  /// Minimum screen-pixel distance between lasso points; the squared comparison means a move must
  /// reach 25 squared pixels to add a point.
  /// </summary>
  private float _pointSpacing = 5f;
  private bool _isLassoSelecting;
  [SerializeField] [Range(0f, 5f)] private float _lassoUvScrollSpeed = 2.5f;
  /// <summary>
  /// Texture offset that scrolls the lasso material; it wraps back into the range 0 to 1.
  /// </summary>
  private float _lassoUvScrollValue = 1f;
  /// <summary>
  /// On mobile, counts how long the button is held, so a release after more than 0.2 seconds is not
  /// taken as a click.
  /// </summary>
  private float _holdDownTimer;
  /// <summary>
  /// Found by name in Start; its JigHacks component blocks click selection while face selecting or
  /// rotating.
  /// </summary>
  private GameObject _jigHacks;
  /// <summary>
  /// Set when a touch starts over UI or by SetShouldCancelNextSelection, and cleared by the next
  /// touch end, which then selects nothing.
  /// </summary>
  private bool _nextClickSelectionCanceled;

  public GameObject SelectedElement => SelectedElements.FirstOrDefault();
  /// <summary>
  /// Built anew on every access, so each property below that reads it allocates a fresh list.
  /// </summary>
  public List<JigElement> SelectedJigElements => SelectedElements.Select(x => x.JigElement()).ToList();
  public int SelectionCount => SelectedElements is null ? 0 : SelectedElements.Count;
  public SelectionType CurrentSelectiontype { get; private set; } = SelectionType.Model;
  public bool IsSelectionPossible => JigSingleton<GameManager>.Instance.IsJigLoaded && !JigSingleton<GameManager>.Instance.IsAR;
  public SelectionMode CurrentMode { get; private set; }
  /// <summary>
  /// Any mode other than Normal counts as multi-selecting, lasso modes included, and so does
  /// holding Ctrl.
  /// </summary>
  public bool IsMultiSelecting => CurrentMode is not SelectionMode.Normal || JigSingleton<InputManager>.Instance.Ctrl();
  public GameObject MultiSelectPivot { get; private set; }

  /// <summary>
  /// Gizmo anchor: the shared pivot for several elements, the element itself for one, and the
  /// origin for none.
  /// </summary>
  public Vector3 PivotPosition
  {
    get
    {
      if (SelectedElements.Count > 1)
        return MultiSelectPivot.transform.position;
      return SelectedElements.Count == 1 
        ? SelectedElement.transform.position
        : Vector3.zero;
    }
  }

  public bool IsSelectionAWholeGroupe
  {
    get
    {
      // A single element or an ungrouped first element never counts as a whole group.
      if (!IsSomethingSelected || SelectedElements.Count < 2 || !SelectedElement.JigElement().IsGrouped)
        return false;

      var group = SelectedElement.JigElement().Group;
      // Every selected element must share the first element's group, so one outsider makes the
      // answer false.
      for (var i = 0; i < SelectedElements.Count; i++)
      {
        if (group != SelectedElements[i].JigElement().Group)
          return false;
      }
      return true;
    }
  }

  public bool IsUsingLasso => CurrentMode is SelectionMode.LassoAdd or SelectionMode.LassoRemove;
  public bool IsSomethingSelected => SelectedElements != null && SelectedElements.Any();

  /// <summary>
  /// All on an empty selection is true, so these report support when nothing is selected; a null
  /// JigElement counts as unsupported.
  /// </summary>
  public bool SelectionSupportsSnapping => SelectedJigElements.All(e => e?.SupportsSnapping ?? false);
  public bool SelectionSupportsPivotEditing => SelectedJigElements.All(e => e?.SupportsPivotEditing ?? false);
  public bool SelectionSupportsMultiselect => SelectedJigElements.All(e => e?.SupportsMultiselect ?? false);
  public bool SelectionSupportsTransformCopyPaste => SelectedJigElements.All(e => e?.SupportsTransformCopyPaste ?? false);

  public override void Awake()
  {
    base.Awake();
    SelectedElements = new List<GameObject>();
    MovableElements = new List<GameObject>();
    _lassoLineRenderer = GetComponent<LineRenderer>();
  }

  private void Start()
  {
    _jigHacks = GameObject.Find("JIGHACKS");

    // Keeps the manager at the world origin; the lasso line's positions are set in world space.
    transform.position = new Vector3(0, 0, 0);
  }

  private void Update()
  {
    if (!JigSingleton<GameManager>.Instance.IsJigLoaded || !SelectionEnable)
      return;

    // Lasso handling is skipped in AR, so a lasso mode there does nothing in Update.
    if (CurrentMode == SelectionMode.Normal || CurrentMode == SelectionMode.Multiple)
      UpdateClickSelection();
    else if (!JigSingleton<GameManager>.Instance.IsAR &&
             (CurrentMode is SelectionMode.LassoRemove or SelectionMode.LassoAdd))
      UpdateLassoSelection();
  }

  /// <summary>
  /// A null SelectedElements yields an empty list rather than null.
  /// </summary>
  public List<T> GetSelectionOfType<T>() => SelectedElements?.Select(x => x.GetComponent<T>()).Where(x => x != null).ToList() ??
                                            new List<T>();

  public void ForEachSelected<T>(Action<T> action)
  {
    // Unlike GetFirstSelectedOfType, a null list is tolerated here.
    if (SelectedElements is null) return;
    foreach (var selectedElement in SelectedElements)
    {
      if (selectedElement.TryGetComponent(out T t))
        action.Invoke(t);
    }
  }

  public T GetFirstSelectedOfType<T>()
  {
    foreach (var selectedElement in SelectedElements)
    {
      if (selectedElement.TryGetComponent(out T t))
        return t;
    }
    return default;
  }
  
  public bool TryGetFirstSelectedOfType<T>(out T element)
  {
    element = GetFirstSelectedOfType<T>();
    // Returns false when no selected object has a T component.
    return element != null;
  }

  /// <summary>
  /// The type test runs on the JigElement component itself, not on other components of the object.
  /// </summary>
  public bool IsTypeSelected<T>() => SelectedJigElements.Count > 0 && SelectedJigElements.Any(e => e is T);

  /// <summary>
  /// GetComponentsInChildren includes the object itself, so selected elements appear along with
  /// their descendants, and nested selections can add an element more than once.
  /// </summary>
  public List<JigElement> GetAllSelectedChildJigElements()
  {
    var list = new List<JigElement>();
    foreach (var obj in SelectedElements)
      list.AddRange(obj.GetComponentsInChildren<JigElement>());
    return list;
  }
  
  /// <summary>
  /// With includeDeleted, the filter only drops destroyed elements, since the JigElement converts
  /// to bool; otherwise it keeps elements the current stage holds. Inner parents are replaced by
  /// their children, and inside that branch the third GetChildren argument reduces to
  /// includeInnerParent.
  /// </summary>
  public List<JigElement> GetApplicableElementsInSelection(bool includeInactive = true, bool includeDeleted = false, bool includeInnerParent = true) =>
    SelectedJigElements.Where(element => includeDeleted ? element : JigSingleton<StageManager>.Instance.CurrentStageHasElement(element)).SelectMany(element =>
    {
      if (!element.IsInnerParent())
        return new List<JigElement> { element };
      return element.GetChildren(includeInactive, true, includeInnerParent || !element.IsInnerParent(), includeDeleted);
    }).ToList();

  private void UpdateLassoSelection()
  {
    // A stroke starts only when the touch begins off UI; starting clears the previous polygon.
    if (JigSingleton<InputManager>.Instance.SingleTouchStarted() &&
        !JigSingleton<InputManager>.Instance.IsPointerOverUIObject())
    {
      _isLassoSelecting = true;
      _points.Clear();
      _mousePos = InputManager.MousePosition;
      AddPoint(_mousePos);
    }
    else if (_isLassoSelecting && JigSingleton<InputManager>.Instance.TouchMoved(0))
    {
      // Points are added only after the pointer has moved at least _pointSpacing pixels, which
      // keeps the polygon small.
      if ((_mousePos - (Vector2)InputManager.MousePosition).sqrMagnitude >= _pointSpacing * _pointSpacing)
      {
        _mousePos = InputManager.MousePosition;
        AddPoint(_mousePos);
      }
    }
    else if (_isLassoSelecting && JigSingleton<InputManager>.Instance.TouchEnded(0))
    {
      // Each element is tested by its transform position projected to screen, not by its bounds,
      // so an element counts as inside only if its pivot point lies in the lasso.
      IEnumerable<GameObject> enumerable;
      // In group mode, only inner parents are candidates, so whole models are taken.
      if (JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.IsGroupMode())
        enumerable = JigSingleton<StageManager>.Instance.CurrentStage.Elements.Keys.Where(x =>
        {
          QuanoRen.JigElements.RenderedElement elementController;
          return x != null && (bool)x.TryGetComponent(out elementController) && !elementController.IsHiddenInHierarchy &&
                 IsPointInPolygon(_points, Camera.main.WorldToScreenPoint(x.transform.position)) && elementController.IsInnerParent();
        });
      else
        enumerable = JigSingleton<StageManager>.Instance.CurrentStage.Elements.Keys.Where(x =>
        {
          QuanoRen.JigElements.RenderedElement elementController;
          // Keeps an element when its inner-parent status equals its single-object-model status:
          // parts of multi-part models pass, and so do inner parents of single-object models.
          return x != null && (bool)x.TryGetComponent(out elementController) && !elementController.IsHiddenInHierarchy &&
                 IsPointInPolygon(_points, Camera.main.WorldToScreenPoint(x.transform.position)) &&
                 !(!elementController.IsInnerParent() == elementController.IsSingleObjectModel());
        });
      if (CurrentMode == SelectionMode.LassoAdd)
      {
        // Adds to the current selection without labels; group members are pulled in, and the lasso
        // toggle is switched off after one stroke.
        SelectElements(enumerable.ToList(), false, false, true);
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.LassoAddButton.isOn = false;
      }
      else
      {
        UnselectElements(enumerable.ToList(), false);
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.LassoRemoveButton.isOn = false;
      }
      // Emptying the line hides the stroke until the next one starts.
      _lassoLineRenderer.positionCount = 0;
      _isLassoSelecting = false;
    }
    if (_isLassoSelecting)
    {
      _lassoLineRenderer.material.mainTextureOffset = new Vector2(_lassoUvScrollValue, 0.0f);
      // Offset falls by deltaTime times speed and wraps by adding 1: from 0.02 with deltaTime
      // 0.016 and speed 2.5 it reaches -0.02, then wraps to 0.98.
      _lassoUvScrollValue -= Time.deltaTime * _lassoUvScrollSpeed;
      if (_lassoUvScrollValue < 0.0)
        ++_lassoUvScrollValue;
    }
  }

  private void UpdateClickSelection()
  {
    // Multi-touch, parenting, camera movement and snapping each suppress click selection for this
    // frame.
    if (Input.touchCount > 1 ||
        (JigSingleton<GameManager>.Instance.IsParenting ||
         JigSingleton<GameManager>.Instance.CameraOrbit.CameraIsMoving()) ||
        JigSingleton<GameManager>.Instance.IsSnapping)
      return;
    if (_jigHacks.GetComponent<JigHacks>().isFaceSelecting || _jigHacks.GetComponent<JigHacks>().isFaceRotating)
      return;

    var inputManager = JigSingleton<InputManager>.Instance;

    // Marks the click as cancelled at press time, because the release may happen off the UI.
    if (inputManager.SingleTouchStarted() && inputManager.IsPointerOverUIObject())
      _nextClickSelectionCanceled = true;

    if (JigSingleton<GameManager>.Instance.IsMobile)
    {
      // The hold timer resets on press and grows while held, so it measures the current press
      // only.
      if (Input.GetMouseButtonDown(0))
        _holdDownTimer = 0.0f;
      if (Input.GetMouseButton(0))
        _holdDownTimer += Time.deltaTime;
    }
    if (inputManager.SingleTouchEnded())
    {
      // A cancelled click consumes the flag and returns before any raycast.
      if (_nextClickSelectionCanceled)
      {
        _nextClickSelectionCanceled = false;
        return;
      }
      
      var mousePosition = Input.mousePosition;
      var ray = Camera.main.ScreenPointToRay(mousePosition);
      if (JigSingleton<InputManager>.Instance.IsPointerOverUIObject())
        return;
      // Releases during a double click are left to other handlers and change nothing here.
      if (JigSingleton<InputManager>.Instance.DoubleClicking())
        return;
      if (JigSingleton<GameManager>.Instance.IsMobile && _holdDownTimer > 0.2f)
        return;
      // Casts up to 5000 units against the GameManager layer mask; a miss falls through to the
      // empty-space branch below.
      if (Physics.Raycast(ray, out var hitInfo1, 5000f, JigSingleton<GameManager>.Instance.LayerMask))
      {
        if (hitInfo1.collider.gameObject != null && (hitInfo1.collider.gameObject.CompareTag("element") || hitInfo1.collider.gameObject.CompareTag("ObjectDIY")))
        {
          // A second cast on the gizmo layer; if a gizmo lies on the ray, the click belongs to the
          // gizmo and selection stays unchanged.
          if (Physics.Raycast(ray, out var hitInfo2, 5000f, (int) JigSingleton<InputManager>.Instance.GizmoLayer) &&
              hitInfo2.collider.gameObject != null)
            return;
          if (!IsMultiSelecting)
            ElementHit = hitInfo1.collider.gameObject;

          if (hitInfo1.collider.TryGetComponent(out JigElement foundElement))
          {
            // A single-object model is always selected through its inner parent.
            if (foundElement.IsSingleObjectModel())
              ConfirmClickSelection(foundElement.InnerParent.JigElement(), foundElement.SimpleName);
            else
              ConfirmClickSelection(foundElement, foundElement.SimpleName);
          }
        }
      }
      else 
      {
        // Clicking empty space first leaves multi-select mode; only outside it does the click
        // clear the selection.
        if (IsMultiSelecting)
          JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.SetIsMultiSelecting(false);
        else if (IsSomethingSelected && !JigSingleton<InputManager>.Instance.DoubleClicking())
          UnselectAll();
      }
    }
  }
  
  public void SetShouldCancelNextSelection(bool cancel)
  {
    _nextClickSelectionCanceled = cancel;
  }

  public void SetMode(SelectionMode mode)
  {
    CurrentMode = mode;
    // Lasso modes switch off camera orbit input so that dragging draws the lasso instead of
    // turning the camera.
    JigSingleton<GameManager>.Instance.CameraOrbit.Interact =
      CurrentMode != SelectionMode.LassoRemove && CurrentMode != SelectionMode.LassoAdd;
  }

  public void ChangeSelectionType(SelectionType type, bool showLabels = true)
  {
    CurrentSelectiontype = type;
    // The type is stored even when nothing changes, so single-object models keep their current
    // selection.
    if (!IsSomethingSelected || SelectedElement.JigElement().IsSingleObjectModel())
      return;
    if (CurrentSelectiontype == SelectionType.Part)
    {
      if (SelectedElement.IsInnerParent())
      {
        // ElementHit is used only if its parent is selected, that is, if the hit part belongs to
        // the selected model; otherwise the inner parent's first child is taken.
        GameObject element = ElementHit == null || !SelectedElements.Contains(ElementHit.transform.parent.gameObject)
          ? SelectedElement.transform.GetChild(0).gameObject
          : ElementHit;
        SelectElement(element, true, showLabels);
      }
      else
        SelectElement(SelectedElement, true, showLabels);
      if (JigSingleton<HintManager>.Instance != null)
        JigSingleton<HintManager>.Instance.Hide("group");
    }
    else
    {
      if (SelectedElement.IsInnerParent())
      {
        SelectElement(SelectedElement, true);
      }
      else
      {
        // The last hit element wins when it is selected; otherwise the first selected element's
        // inner parent is chosen.
        var element = ElementHit == null || !SelectedElements.Contains(ElementHit) ? SelectedElement : ElementHit;
        SelectInnerParentForElement(element);
      }
    }
  }

  public List<GameObject> GetTopLevelElementsInSelection()
  {
    var list = new List<GameObject>();
    foreach (var element in SelectedElements)
    {
      var topLevelElement = element;
      // Walks up while the parent is also selected, so each entry maps to its highest selected
      // ancestor; a parent with several selected children appears once per child.
      for (; SelectedElements.Contains(topLevelElement.transform.parent.gameObject);
           topLevelElement = topLevelElement.transform.parent.gameObject)
      {
      }
      list.Add(topLevelElement);
    }
    return list;
  }

  public bool WholeModelSelected()
  {
    if (SelectedElements.Count == 0)
      return false;
    // A selection made only of InnerParent-tagged objects counts as whole models, whatever they
    // are.
    if (SelectedElements.All(e => e.CompareTag("InnerParent")))
    {
      Debug.Log("Whole model because InnerParent is selected");
      return true;
    }
    var modelUID = SelectedElements.First().GetComponent<JigElement>().ModelUID;
    var model = JigSingleton<DataManager>.Instance.JigData.JigModelData.Model(modelUID);
    // Otherwise every selected element must share the first one's model, and each of that model's
    // submeshes must be selected unless its element is tagged InnerParent.
    if (SelectedElements.All(e => e.GetComponent<JigElement>().ModelUID == modelUID))
    {
      foreach (var meshUID in model.SubMeshes.Select(m => m.UID))
      {
        if (!JigSingleton<ElementManager>.Instance.GetElementForUID(meshUID).CompareTag("InnerParent") &&
            !SelectedElements.Any(e => e.GetComponent<JigElement>().UID == meshUID))
          return false;
      }
      Debug.Log("Whole model because all submeshes are selected");
      return true;
    }
    return false;
  }

  public Vector3 GetBaryCenterForSelection()
  {
    return Utility.GetBaryCenter(SelectedElements.Select(x => x.transform.position).ToArray());
  }

  private void ConfirmClickSelection(JigElement elementToSelect, string hitElementSimpleName)
  {
    if (elementToSelect == null || JigSingleton<GameManager>.Instance.IsSnapping)
      return;
    // While a pivot modifier exists, a click retargets it instead of changing the selection; in
    // Model mode it is given the inner parent, and nothing happens if there is none.
    if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivotController))
    {
      if (CurrentSelectiontype is SelectionType.Model && !elementToSelect.IsInnerParent())
      {
        elementToSelect = elementToSelect.InnerParent.JigElement();
        if (elementToSelect == null)
          return;
      }
      pivotController.Init(elementToSelect);
      return;
    }
    // A click while picking a color only ends the picking and selects nothing.
    if (JigSingleton<GameManager>.Instance.IsPickingColor)
    {
      JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.ColorPickerController
        .StopPickingColor();
    }
    else
    {
      // Alt-click runs the element's stage actions as well as selecting it.
      if (InputsCore.Alt() &&
          JigSingleton<StageManager>.Instance.CurrentStage.Elements != null &&
          JigSingleton<StageManager>.Instance.CurrentStage.Elements.TryGetValue(elementToSelect.gameObject,
            out var elementStageData))
      {
        List<QuanoRen.Actions.JigActionBase> actions = elementStageData.Actions;
        if (!elementToSelect.IsInnerParent() && elementToSelect.InnerParent != null &&
            JigSingleton<StageManager>.Instance.CurrentStage.Elements.TryGetValue(elementToSelect.InnerParent,
              out var innerElementStageData) && !innerElementStageData.Actions.IsNullOrEmpty())
        {
          // Falls back to the inner parent's actions when the element's own are empty or all
          // feature-gated.
          if (actions.IsNullOrEmpty() || actions.All(a => a.IsFeatureGatedForJigOwner))
            actions = innerElementStageData.Actions;
        }
        foreach (var action in actions)
        {
          // Only ungated actions with a delay below about 0.01 run here.
          if (!action.IsFeatureGatedForJigOwner && action.Delay < 0.0099999997764825821)
            action.Run(hitElementSimpleName);
        }
        if (!actions.IsNullOrEmpty())
          elementToSelect.CastClickRay();
      }
      // Clicking an already selected element outside multi-select makes it, or its inner parent in
      // Model mode, the only selection.
      if (SelectedElements.Contains(elementToSelect.gameObject) && !IsMultiSelecting)
      {
        if (CurrentSelectiontype is SelectionType.Model && !elementToSelect.IsInnerParent())
        {
          SelectInnerParentForElement(elementToSelect.gameObject);
        }
        else
        {
          SelectElement(elementToSelect.gameObject, true);
        }
        return;
      }
      // In multi-select, clicking something already selected removes it, unless the selection is
      // one whole group.
      if (IsMultiSelecting && SelectedElements.Count > 1 && !IsSelectionAWholeGroupe)
      {
        // Parts in Model mode, or parts of grouped models, are toggled through their inner parent;
        // other elements are toggled directly.
        if ((CurrentSelectiontype is SelectionType.Model ||
             (elementToSelect.CompareTag("element") && elementToSelect.InnerParent.JigElement().IsGrouped)) &&
            !elementToSelect.IsInnerParent())
        {
          if (SelectedElements.Contains(elementToSelect.InnerParent))
          {
            UnselectElement(elementToSelect.InnerParent);
            return;
          }
        }
        else if (SelectedElements.Contains(elementToSelect.gameObject))
        {
          UnselectElement(elementToSelect.gameObject);
          return;
        }
      }
      // Only objects tagged element, ObjectDIY or InnerParent can be selected by a click.
      if (elementToSelect.CompareTag("element") || elementToSelect.CompareTag("ObjectDIY") ||
          elementToSelect.CompareTag("InnerParent"))
      {
        if (CurrentSelectiontype is SelectionType.Model && !elementToSelect.IsInnerParent())
        {
          SelectInnerParentForElement(elementToSelect.gameObject);
        }
        else
        {
          // Outside multi-select this replaces the selection; inside it, the element is added.
          SelectElement(elementToSelect.gameObject, !IsMultiSelecting);
        }
      }
    }
  }

  public void SelectAll(bool groupMode, bool showLabel = false)
  {
    IEnumerable<JigElement> elements;
    if (groupMode)
    {
      // Group mode takes only inner parents; otherwise the same part-or-single-model rule as the
      // lasso applies, and the result is added to the current selection.
      elements = JigSingleton<StageManager>.Instance.CurrentStage.Elements.Keys.Select(x => x.JigElement()).Where(x => x != null && x.CompareTag("InnerParent"));
    }
    else
    {
      elements = JigSingleton<StageManager>.Instance.CurrentStage.Elements.Keys.Select(x => x.JigElement()).Where(x => x != null && x.CompareTag("InnerParent") == x.IsSingleObjectModel());
    }
    SelectElements(elements.ToList(), false, showLabel);
  }

  public void SelectElement(GameObject element, bool isNewSelection, bool showLabel = true, bool useGroup = true)
  {
    SelectElements(new List<JigElement> {element.JigElement()}, isNewSelection, showLabel, useGroup);
  }
  
  public void SelectElement(JigElement element, bool isNewSelection, bool showLabel = true, bool useGroup = true)
  {
    SelectElements(new List<JigElement> {element}, isNewSelection, showLabel, useGroup);
  }
  
  public void SelectElements(List<GameObject> elements, bool isNewSelection, bool showLabel = true, bool useGroup = true)
  {
    SelectElements(elements.Select(x => x.JigElement()).ToList(), isNewSelection, showLabel, useGroup);
  }
  
  /// <summary>
  /// Each selection path ends here. Elements are added and outlined, and the pivot, gizmo,
  /// MovableElements and toolbar follow the new selection before SelectionChanged is raised.
  /// </summary>
  public void SelectElements(List<JigElement> elements, bool isNewSelection, bool showLabel = true, bool useGroup = true)
  {
    // Selection is frozen while parenting is in progress.
    if (JigSingleton<GameManager>.Instance.IsParenting)
      return;
    // Any open pivot modifier is destroyed first, since it belongs to the old selection.
    if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var modifier))
      modifier.Destroy();
    
    var haveIncomingElements = elements != null && elements.Any();
    // If any incoming or already selected element refuses multiselect, the call becomes a new
    // selection instead of an addition.
    if (!isNewSelection && haveIncomingElements)
    {
      if (elements.Any(e => e != null && !e.SupportsMultiselect) || SelectedJigElements.Any(e => e != null && !e.SupportsMultiselect))
        isNewSelection = true;
    }
      
    // With incoming elements, the clear passes willReselect, so the toolbar teardown and change
    // event are skipped because this call rebuilds them.
    if (isNewSelection)
      UnselectAll(haveIncomingElements);
    
    if (!haveIncomingElements) return;
	
    // Add the elements of their groups when using groups
    if (useGroup)
    {
      // The count is taken before appending, so only the original entries are expanded and added
      // group members are not expanded again. The caller's list gains those members before being
      // replaced by a distinct copy.
      var elementCount = elements.Count;
      for (var i = 0; i < elementCount; ++i)
      {
        if (elements[i] && elements[i].IsGrouped)
          elements.AddRange(elements[i].Group.Elements);
      }
      elements = elements.Distinct().ToList();
    }
    for (var i = 0; i < elements.Count; ++i)
    {
      if (elements[i] == null) continue;
      // Already selected elements are not added twice but are still outlined and announced again.
      if (!SelectedElements.Contains(elements[i].gameObject))
        SelectedElements.Add(elements[i].gameObject);
      if (showLabel)
      {
        if (!elements[i].IsInnerParent() || elements[i].IsSingleObjectModel())
        {
          if (elements[i].IsSingleObjectModel())
          {
            // For a single-object model, the label belongs to its first child JigElement, not to
            // the inner parent.
            var element = elements[i].gameObject.GetComponentInChildrenOnly<JigElement>();
            if (element != null)
            {
              element.CreateDescriptionPanel();
              if (element.DescriptionPanelController != null)
              {
                // The Description tool keeps labels on; otherwise they are only shown briefly.
                if (JigSingleton<GameManager>.Instance.CurrentTool == "Description")
                  element.DescriptionPanelController.TurnOnPermanentDescription();
                else
                  element.DescriptionPanelController.ShowDescriptionBriefly();
              }
            }
          }
          else
          {
            elements[i].CreateDescriptionPanel();
            if (elements[i].DescriptionPanelController != null)
            {
              if (JigSingleton<GameManager>.Instance.CurrentTool == "Description")
                elements[i].DescriptionPanelController.TurnOnPermanentDescription();
              else
                elements[i].DescriptionPanelController.ShowDescriptionBriefly();
            }
          }
        }
      }
      
      elements[i].IsSelected = true;
      elements[i].SetOutline(OutlineColor.Auto, true);
      EventManager.TriggerEvent(Events.ElementSelected, elements[i].gameObject);
    }
    // If the first selected object is missing, the pivot, gizmo and toolbar are left untouched.
    if (SelectedElement == null)
      return;
    MovableElements = JigSingleton<ElementManager>.Instance.RemoveParentedChildrenInElements(SelectedElements);
    MovableElements = JigSingleton<ElementManager>.Instance.UpdateWithParentForWholeModel(MovableElements);
    JigSingleton<QuanoRen.GizmoManager>.Instance.SetSizeForObject(SelectedElement);
    JigSingleton<GameManager>.Instance.StopPickingColor();
	
    // The pivot object is created on first use and reused afterwards.
    if (!MultiSelectPivot)
      CreateMultiSelectPivot();
    if (SelectedElements.Count > 0)
    {
      MultiSelectPivot.transform.position = GetBaryCenterForSelection();
      // Only a single selection gives the pivot its rotation, so the gizmo matches the element's
      // axes; several elements keep the previous rotation.
      if (SelectedElements.Count == 1)
        MultiSelectPivot.transform.rotation = SelectedElement.transform.rotation;
      var objArray = MovableElements.Select(x =>  x.transform).ToArray();
      JigSingleton<QuanoRen.GizmoManager>.Instance.Init(MultiSelectPivot.transform, objArray);
    }
    MultiSelectPivot.transform.localScale = new Vector3(1f, 1f, 1f);
    SelectedElement.JigElement().TurnOnToolbar();
    // With exactly one element, the selection type follows what was picked: inner parents and
    // single-object models mean Model, and other parts mean Part.
    if (SelectedElements.Count == 1)
    {
      if (SelectedElement.JigElement().IsSingleObjectModel())
        CurrentSelectiontype = SelectionType.Model;
      else
        CurrentSelectiontype = SelectedElement.IsInnerParent() ? SelectionType.Model : SelectionType.Part;
    }
    JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.SetLayout();
    JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.SetLockButtonState();
    EventManager.TriggerEvent(Events.SelectionChanged, (object) null);
  }

  public void UnselectAll(bool willReselect = false)
  {
    // The GameObject overload copies into a new list, so removing from SelectedElements during the
    // loop is allowed.
    UnselectElements(SelectedElements, willReselect);
  }

  public void UnselectElement(GameObject targetObject, bool willReselect = false, bool useGroup = true)
  {
    UnselectElements(new List<GameObject>(){targetObject}, willReselect, useGroup);
  }

  public void UnselectElements(List<GameObject> elements, bool willReselect = false, bool useGroup = true)
  {
    UnselectElements(elements.Select(x => x.JigElement()).ToList(), willReselect, useGroup);
  }

  public void UnselectElements(List<JigElement> jigElements, bool willReselect = false, bool useGroup = true)
  {
    if (jigElements == null || !jigElements.Any())
      return;

    // Unselecting one member of a group unselects the whole group; the count is fixed before
    // appending, as in SelectElements.
    if (useGroup)
    {
      var elementCount = jigElements.Count;
      for (var i = 0; i < elementCount; ++i)
      {
        if (jigElements[i] == null) continue;
        if (jigElements[i].IsGrouped)
          jigElements.AddRange(jigElements[i].Group.Elements);
      }
      jigElements = jigElements.Distinct().ToList();
    }
    // Loops over a snapshot, and elements that are not selected are skipped without events.
    foreach (var element in new List<JigElement>(jigElements))
    {
      if (element == null) continue;
      if (!SelectedElements.Contains(element.gameObject)) continue;
      SelectedElements.Remove(element.gameObject);
      element.SetOutline(OutlineColor.None, true);
      if (element != null)
      {
        // Labels are hidden unless marked always-on; for a single-object model, the label checked
        // is the one on its first child.
        if (element.IsSingleObjectModel() && element.transform.childCount > 0)
        {
          if (element.transform.GetChild(0).TryGetComponent(out JigElement comp) &&
              !comp.IsDescriptionAlwaysOn)
            comp.SetPermanentLabelVisible(false, false);
        }
        else if (!element.IsDescriptionAlwaysOn)
        {
          element.SetPermanentLabelVisible(false, false);
        }
      }

      element.IsSelected = false;
      EventManager.TriggerEvent(Events.ElementUnSelected, element);
    }
    // With willReselect set, no cleanup or event happens here, because SelectElements follows.
    if (!willReselect)
    {
      // An empty selection hides the gizmos and tools and deactivates the toolbar.
      if (!IsSomethingSelected)
      {
        MovableElements.Clear();
        JigSingleton<QuanoRen.GizmoManager>.Instance.HideAllGizmos();
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.TurnOffAllTools();
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.gameObject.SetActive(false);
      }
      else
      {
        MovableElements = JigSingleton<ElementManager>.Instance.RemoveParentedChildrenInElements(SelectedElements);
        MovableElements = JigSingleton<ElementManager>.Instance.UpdateWithParentForWholeModel(MovableElements);
        // Otherwise the toolbar moves to the last remaining element and the selection type is
        // recomputed for a single part.
        SelectedElements[SelectedElements.Count - 1].JigElement().TurnOnToolbar();
        MultiSelectPivot.transform.localScale = new Vector3(1f, 1f, 1f);
        if (SelectedElements.Count == 1 && !SelectedElement.JigElement().IsSingleObjectModel())
          CurrentSelectiontype = SelectedElement.IsInnerParent()
            ? SelectionType.Model
            : SelectionType.Part;
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.SetLayout();
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.SetLockButtonState();
      }
      EventManager.TriggerEvent(Events.SelectionChanged, (object) null);
    }
  }

  public void SelectInnerParentForElement(GameObject element)
  {
    var element1 = element.IsInnerParent() ? element : element.JigElement().InnerParent;
    // Outside multi-select this replaces the selection with the element's inner parent, or with
    // the element itself if it is one.
    SelectElement(element1, !IsMultiSelecting);
  }

  public void SelectFirstElementFromInnerParent(GameObject element)
  {
    var componentsInChildren = element.GetComponentsInChildren<JigElement>();
    // Selects the first descendant not tagged InnerParent.
    SelectElement(componentsInChildren.FirstOrDefault(e => !e.CompareTag("InnerParent")).gameObject, !IsMultiSelecting);
  }

  private void CreateMultiSelectPivot()
  {
    if ((bool) MultiSelectPivot)
      return;
    // An invisible sphere with its collider disabled, so it shows nothing and raycasts pass
    // through it; it is parented under the root.
    var gameObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
    gameObject.GetComponent<MeshRenderer>().enabled = false;
    gameObject.GetComponent<Collider>().enabled = false;
    gameObject.name = "MultiSelectPivot";
    gameObject.tag = "MultiSelectPivot";
    gameObject.transform.SetParent(JigSingleton<GameManager>.Instance.RootParent.transform);
    gameObject.AddComponent<QuanoRen.JigElements.EmptyElement>();
    gameObject.AddComponent<MultiSelectPivotController>();
    MultiSelectPivot = gameObject;
  }

  public void RemoveMultiSelectPivot()
  {
    if (!MultiSelectPivot)
      return;
    // Destroy takes effect at the end of the frame, and the property keeps the reference until
    // then.
    Destroy(MultiSelectPivot);
  }

  private void AddPoint(Vector3 screenPosition)
  {
    _points.Add(new Vector2(screenPosition.x, screenPosition.y));
    // Places the line vertex 10 units in front of the camera so that the screen stroke is visible
    // in world space.
    var position = Camera.main.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, 10f));
    ++_lassoLineRenderer.positionCount;
    _lassoLineRenderer.SetPosition(_lassoLineRenderer.positionCount - 1, position);
  }

  /// <summary>
  /// Even-odd ray casting: counts edges that cross the point's horizontal line to its left. The
  /// square (0,0),(10,0),(10,10),(0,10) with point (5,5) has one crossing at x=0, so the point is
  /// inside.
  /// </summary>
  private bool IsPointInPolygon(List<Vector2> polygon, Vector2 point)
  {
    var flag = false;
    var index = polygon.Count - 1;
    for (var i = 0; i < polygon.Count; ++i)
    {
      // The half-open y comparison counts a vertex lying on the line only once, and it skips
      // horizontal edges, so there is no division by zero.
      if ((polygon[i].y < (double) point.y && polygon[index].y >= (double) point.y ||
           polygon[index].y < (double) point.y && polygon[i].y >= (double) point.y) &&
          polygon[i].x + (point.y - (double) polygon[i].y) / (polygon[index].y - (double) polygon[i].y) *
          (polygon[index].x - (double) polygon[i].x) < point.x)
        flag = !flag;
      index = i;
    }
    return flag;
  }

  private void OnEnable()
  {
    // The list is reset on every enable, so re-enabling drops the current selection without
    // unselect events.
    SelectedElements = new List<GameObject>();
    EventManager.StartListening(Events.ElementLongPressed, OnElementLongPressed);
  }
  
  private void OnDestroy()
  {
    RemoveMultiSelectPivot();
    EventManager.StopListening(Events.ElementLongPressed, OnElementLongPressed);
  }

  private void OnElementLongPressed(object target, object data)
  {
    // Long presses select only in Normal mode while selection is enabled.
    if (!SelectionEnable || CurrentMode != SelectionMode.Normal)
      return;
    var element = (GameObject) target;
    // Group mode or a single-object model selects the whole model; otherwise the part itself is
    // selected, after which the replicate flower opens.
    if (JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.IsGroupMode() || element.JigElement().IsSingleObjectModel())
      SelectInnerParentForElement(element);
    else
      SelectElement(element, !IsMultiSelecting);
    JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.ShowFlower(FlowerMode.Replicate);
  }

  public enum SelectionType
  {
    Part,
    Model,
  }
	
  public enum SelectionMode
  {
    Normal,
    Multiple,
    LassoRemove,
    LassoAdd,
  }
}
