/*
 * Keeps an undo/redo history of stage snapshots for the jig editor and runs a timed autosave.
 * While editing, each left-button release (unless over the excluded UI or with Alt held) compares
 * the live current stage with the top undo snapshot. A difference raises StateChanged, whose
 * handler pushes a new snapshot and clears redo. Undo and Redo move entries between the two stacks
 * and either reload the current stage in place or hand the entry to the stage ribbon when it
 * belongs to another stage.
 */
using DG.Tweening;
using QuanoRen;
using QuanoRen.JigElements;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HistoryManager : JigSingleton<HistoryManager>
{
    /// <summary>
    /// Seconds accumulated toward the next autosave; set back to zero when a save is started, or
    /// when the jig is no longer loaded while a save is running.
    /// </summary>
    private float _timeSinceLastSave;

    /// <summary>
    /// Created on first access; its top entry is the baseline that change detection compares
    /// against, and its bottom entry is never popped by Undo.
    /// </summary>
    private Stack<HistoryStep> _undoStack;
    public Stack<HistoryStep> UndoStack
    {
        get
        {
            if (_undoStack == null)
            {
                _undoStack = new Stack<HistoryStep>();
            }

            return _undoStack;
        }
    }

    private Stack<HistoryStep> _redoStack;
    public Stack<HistoryStep> RedoStack
    {
        // Filled only by Undo; every new push through PushStateToHistory or
        // PushOriginalStateToHistory empties it.
        get => _redoStack ??= new Stack<HistoryStep>();
    }

    /// <summary>
    /// Set by OnStateChanged and reset only by the new-jig and jig-loaded handlers, since the
    /// setter is private.
    /// </summary>
    public bool HasChanges { get; private set; } = false;
    public override void Awake()
    {
        base.Awake();
        // Undo and Redo dereference this cached controller, so the UI controller singleton must be
        // ready by the time Awake runs.
        StageRibbonController = JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController;
    }
    public void ClearHistory()
    {
        UndoStack.Clear();
        RedoStack.Clear();
        EventManager.TriggerEvent("HistoryChanged", null);
    }

    /// <summary>
    /// Edits the SavedState objects of both stacks in place, so no stored snapshot keeps an entry
    /// for this element's game object afterwards; stack counts are unchanged and no HistoryChanged
    /// event is raised.
    /// </summary>
    public void ClearHistoryForElement(JigElement element)
    {
        foreach (StageData undoState in UndoStack.Select((entry) => entry.SavedState))
        {
            if (undoState.Elements.ContainsKey(element.gameObject))
            {
                undoState.Elements.Remove(element.gameObject);
            }
        }
        foreach (StageData redoState in RedoStack.Select((entry) => entry.SavedState))
        {
            if (redoState.Elements.ContainsKey(element.gameObject))
            {
                redoState.Elements.Remove(element.gameObject);
            }
        }
    }

    /// <summary>
    /// Raycasts all UI under the mouse and returns true if any hit is named UndoButton or
    /// RedoButton, is a Button outside any ToolBarController, or carries a ProjectButton or
    /// ScrollGridAdapter. Buttons inside a toolbar therefore still let a click be checked for
    /// changes.
    /// </summary>
    public bool IsPointerOverButtons()
    {
        PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
        pointerEventData.position = new UnityEngine.Vector2(Input.mousePosition.x, Input.mousePosition.y);

        List<RaycastResult> raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerEventData, raycastResults);

        for (int i = 0; i < raycastResults.Count; i++)
        {
            Button button = raycastResults[i].gameObject.GetComponent<Button>();

            if (raycastResults[i].gameObject.name == "UndoButton" ||
                raycastResults[i].gameObject.name == "RedoButton" ||
                (button != null && raycastResults[i].gameObject.GetComponentInParent<ToolBarController>() == null) ||
                raycastResults[i].gameObject.GetComponent<ProjectButton>() != null ||
                raycastResults[i].gameObject.GetComponent<QuanoRen.UI.ScrollGridAdapter>() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Interval in seconds, compared against summed Time.deltaTime, so 60 means roughly one
    /// autosave per minute of editing.
    /// </summary>
    private float _saveFrequency = 60;
    private void Update()
    {
        // Outside editing mode neither autosave nor history checks run.
        if (!JigSingleton<GameManager>.Instance.IsEditingJig)
        {
            return;
        }

        // Handles the jig being unloaded while a save is in progress and the timer is running.
        if (!JigSingleton<GameManager>.Instance.JigLoaded() && _timeSinceLastSave > 0 && JigSingleton<ServerManager>.Instance.IsSaving)
        {
            _timeSinceLastSave = 0;

            Debug.Log("Resetting!!");
            StopCoroutine(JigSingleton<ServerManager>.Instance.SaveJig(false, "", null, false));
        }

        // With no loaded jig or no stages, the frame ends before autosave and history work.
        if (!JigSingleton<GameManager>.Instance.JigLoaded() || JigSingleton<StageManager>.Instance.Stages.Count == 0)
        {
            return;
        }

        if (JigSingleton<ServerManager>.Instance.AutoSave)
        {
            _timeSinceLastSave += Time.deltaTime;

            // No new save starts while one is running; the timer keeps growing, so a save starts
            // on the first frame after the running one finishes.
            if (_timeSinceLastSave > _saveFrequency && !JigSingleton<ServerManager>.Instance.IsSaving)
            {
                StartCoroutine(JigSingleton<ServerManager>.Instance.SaveJig(false, "", null));
                Debug.Log("Saving Jig!!!!!");
                _timeSinceLastSave = 0;
            }
        }

        // History is only checked on left-button release, and not when the pointer is over the
        // excluded UI or Alt is held.
        if (Input.GetMouseButtonUp(0) && !IsPointerOverButtons() && !InputsCore.Alt())
        {
            UpdateHistory();
        }

    }

    /// <summary>
    /// Order matters: PushStateToHistory saves and snapshots the current stage before HasChanges is
    /// set.
    /// </summary>
    private void OnStateChanged(object target, object data)
    {
        AutoSaveManager.StartBackupTimer();
        PushStateToHistory();
        HasChanges = true;
    }

    /// <summary>
    /// With an empty undo stack and a current stage that has elements, the first call only records
    /// that stage as the baseline. Otherwise it compares against the top of the stack. The force
    /// parameter is not read.
    /// </summary>
    public void UpdateHistory(bool force = false)
    {
        if (!JigSingleton<GameManager>.Instance.IsJigLoaded)
        {
            return;
        }

        if (UndoStack.Count == 0 && JigSingleton<StageManager>.Instance.CurrentStage.Elements.Count > 0)
        {
            PushOriginalStateToHistory(JigSingleton<StageManager>.Instance.CurrentStageIndex);
        }
        else
        {
            CheckStateHasChanged();
        }
    }

    /// <summary>
    /// Falls back to comparing the current stage with itself when the undo stack is empty.
    /// </summary>
    private void CheckStateHasChanged()
    {
        StageData mostRecent;
        if (UndoStack.Count > 0)
        {
            mostRecent = UndoStack.Peek().SavedState;
        }
        else
        {
            mostRecent = JigSingleton<StageManager>.Instance.CurrentStage;
        }

        if (StateIsDifferentFrom(mostRecent))
        {
            // The push is left to OnStateChanged, which listens for this event.
            EventManager.TriggerEvent(Events.StateChanged, null);
        }
    }
    /// <summary>
    /// Compares each live object of the current stage against the snapshot and returns true on the
    /// first difference found, so checks after it are skipped.
    /// </summary>
    private bool StateIsDifferentFrom(StageData stage)
    {
        if (IgnoreChange)
        {
            // One-shot flag: exactly one comparison is suppressed, then it clears itself.
            IgnoreChange = false;
            return false;
        }
        else
        {
            // For example, after adding an element the live stage has 5 keys and the snapshot 4,
            // so this is a change.
            if (JigSingleton<StageManager>.Instance.CurrentStage.Elements.Keys.Count != stage.Elements.Keys.Count)
            {
                return true;
            }

            foreach (GameObject obj in JigSingleton<StageManager>.Instance.CurrentStage.Elements.Keys)
            {
                // Null objects, objects absent from the snapshot, inactive objects and objects
                // without a JigElement are skipped rather than counted as changes.
                if (obj == null || !stage.Elements.TryGetValue(obj, out ElementStageData stageData))
                {
                    continue;
                }

                if (!obj.activeInHierarchy)
                {
                    continue;
                }

                JigElement component = obj.GetComponent<JigElement>();

                if (component == null)
                {
                    continue;
                }

                if (stageData.ParentObject != component.ParentObject)
                {
                    // A new parent tagged MultiSelectPivot ends the whole comparison with false at
                    // once, so no further elements are checked.
                    if (component.ParentObject.CompareTag("MultiSelectPivot"))
                    {
                        return false;
                    }

                    Debug.Log($"Parent changed - Was {stageData.ParentObject}, now {component.ParentObject}");
                    return true;
                }

                // Unity's Vector3 inequality is approximate, so tiny float noise in position or
                // scale does not count.
                if (stageData.Position != obj.transform.localPosition)
                {
                    return true;
                }

                // Each Euler axis allows 0.1 degrees: 10.05 against 10.0 is no change, while 10.2
                // against 10.0 is a change.
                if (Mathf.Abs((stageData.Rotation.eulerAngles.x - obj.transform.localRotation.eulerAngles.x)) > 0.1f)
                {
                    return true;
                }

                if (Mathf.Abs((stageData.Rotation.eulerAngles.y - obj.transform.localRotation.eulerAngles.y)) > 0.1f)
                {
                    return true;
                }

                if (Mathf.Abs((stageData.Rotation.eulerAngles.z - obj.transform.localRotation.eulerAngles.z)) > 0.1f)
                {
                    return true;
                }

                if (stageData.Scale != obj.transform.localScale)
                {
                    return true;
                }

                // Colour is compared only for rendered elements that are not inner parents.
                if (!component.IsInnerParent() && component is RenderedElement renderedElement)
                {
                    Color currentColor = renderedElement.Renderer.material.color;
                    // A snapshot without material falls back to default colour (all channels 0).
                    // For example, a live alpha of 1 differs by 1 > 0.1 and counts as a change.
                    Color stateColor = stageData.Material?.GetColor() ?? default;

                    if (Mathf.Abs(stateColor.a - currentColor.a) > 0.1f)
                    {
                        return true;
                    }

                    if (Mathf.Abs(stateColor.r - currentColor.r) > 0.1f)
                    {
                        return true;
                    }

                    if (Mathf.Abs(stateColor.g - currentColor.g) > 0.1f)
                    {
                        return true;
                    }

                    if (Mathf.Abs(stateColor.b - currentColor.b) > 0.1f)
                    {
                        return true;
                    }
                }

                // Label text and the always-on and hidden flags are compared exactly.
                if (stageData.Label != component.CurrentStageDescription)
                {
                    return true;
                }

                if (stageData.LabelOnForThisStage != component.IsDescriptionAlwaysOn)
                {
                    return true;
                }

                if (stageData.Hidden != component.IsHiddenSelf)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Public flag that callers set to skip the next comparison in StateIsDifferentFrom.
    /// </summary>
    public bool IgnoreChange = false;
    public StageRibbonPanelController StageRibbonController;

    public static void PrintValues(Stack<HistoryStep> myCollection)
    {
    }

    /// <summary>
    /// SaveCurrentStage runs first so CurrentStage holds the live scene before it is cloned. The
    /// entry also records the stage index and clones of the transition overrides and animation
    /// groups.
    /// </summary>
    public void PushStateToHistory()
    {
        JigSingleton<StageManager>.Instance.SaveCurrentStage();
        StageData currentStage = JigSingleton<StageManager>.Instance.CurrentStage.Clone(false);

        JigStageData stageData = JigSingleton<DataManager>.Instance.JigData.JigStageData;
        UndoStack.Push(new HistoryStep(
            currentStage,
            JigSingleton<StageManager>.Instance.CurrentStageIndex,
            HistoryStep.CloneTransitionOverrides(stageData.TransitionOverrides),
            HistoryStep.CloneAnimationGroups(stageData.AnimationGroups)));
        // A new step empties redo, so redo only ever follows a chain of undos.
        RedoStack.Clear();
        EventManager.TriggerEvent("HistoryChanged", null);
    }

    /// <summary>
    /// Records a stage's stored data as it is, without SaveCurrentStage. UpdateHistory uses it to
    /// seed the baseline entry.
    /// </summary>
    public void PushOriginalStateToHistory(int stageIndex)
    {
        JigStageData stageData = JigSingleton<DataManager>.Instance.JigData.JigStageData;
        UndoStack.Push(new HistoryStep(
            JigSingleton<StageManager>.Instance.Stages[stageIndex].Clone(false),
            stageIndex,
            HistoryStep.CloneTransitionOverrides(stageData.TransitionOverrides),
            HistoryStep.CloneAnimationGroups(stageData.AnimationGroups)));
        RedoStack.Clear();
        EventManager.TriggerEvent("HistoryChanged", null);
    }

    // Push the undo/redo entry's transitions + animation groups back into the
    // jig's stage data.
    private void RestoreStageDataFrom(HistoryStep step)
    {
        // Returns without changes if the data manager, jig data or stage data is missing.
        JigStageData stageData = JigSingleton<DataManager>.Instance?.JigData?.JigStageData;
        if (stageData == null)
        {
            return;
        }

        // Null transition overrides in the entry leave the current ones untouched, but animation
        // groups are overwritten in every case.
        if (step.TransitionOverrides != null)
        {
            stageData.TransitionOverrides = HistoryStep.CloneTransitionOverrides(step.TransitionOverrides);
        }

        stageData.AnimationGroups = HistoryStep.CloneAnimationGroups(step.AnimationGroups);
    }

    public void Undo()
    {
        // At least two entries are needed. For example, [baseline, edit] moves edit to redo and
        // restores baseline, while [baseline] alone does nothing.
        if (UndoStack.Count <= 1)
        {
            return;
        }

        // After this pop, the new top is the state that gets restored.
        RedoStack.Push(new HistoryStep(UndoStack.Peek()));
        UndoStack.Pop();
        EventManager.TriggerEvent("HistoryChanged");

        HistoryStep step = UndoStack.Peek();

        // Check if the undo step belongs to a different stage
        if (step.StageIndex != JigSingleton<StageManager>.Instance.CurrentStageIndex)
        {
            // For another stage, the ribbon coroutine takes the entry, and RestoreStageDataFrom is
            // not called here.
            StartCoroutine(StageRibbonController.GoToHistoryStep(step));
        }
        else
        {
            RestoreStageDataFrom(step);
            // A clone is loaded and stored in Stages instead of the entry's own SavedState.
            // LoadStage runs before the list slot is replaced.
            StageData current = step.SavedState.Clone(false);
            JigSingleton<StageManager>.Instance.LoadStage(current, false, true);
            int index = JigSingleton<StageManager>.Instance.CurrentStageIndex;
            JigSingleton<StageManager>.Instance.Stages[index] = current;

            // The transition selection is read before SetCurrentStage and reapplied afterwards,
            // unless it is -1 (nothing selected).
            int selectedIndex = StageRibbonController.TransitionSelection.SelectedIndex;

            JigSingleton<StageManager>.Instance.SetCurrentStage(index, false, true, true, true);

            if (selectedIndex != -1)
            {
                StageRibbonController.SelectTransition(selectedIndex);
            }
        }

        // In the cross-stage case this is raised right after the coroutine is started.
        EventManager.TriggerEvent("Undo", null);
    }

    public void Redo()
    {
        if (RedoStack.Count == 0)
        {
            return;
        }

        // The redo entry is only peeked here. It moves to undo after restoration has started.
        HistoryStep step = new HistoryStep(RedoStack.Peek());

        // Check if the redo step belongs to a different stage
        if (step.StageIndex != JigSingleton<StageManager>.Instance.CurrentStageIndex)
        {
            StartCoroutine(StageRibbonController.GoToHistoryStep(step));
        }
        else
        {
            RestoreStageDataFrom(step);
            StageData current = step.SavedState.Clone(false);
            JigSingleton<StageManager>.Instance.LoadStage(current, false, true);
            int index = JigSingleton<StageManager>.Instance.CurrentStageIndex;
            JigSingleton<StageManager>.Instance.Stages[index] = current;

            int selectedIndex = StageRibbonController.TransitionSelection.SelectedIndex;

            JigSingleton<StageManager>.Instance.SetCurrentStage(index, false, true, true, true);

            if (selectedIndex != -1)
            {
                StageRibbonController.SelectTransition(selectedIndex);
            }
        }

        // The restored entry becomes the new undo top and so the baseline for the next comparison.
        UndoStack.Push(new HistoryStep(RedoStack.Peek()));
        RedoStack.Pop();
        EventManager.TriggerEvent("HistoryChanged", null);

        EventManager.TriggerEvent("Redo", null);
    }

    private void OnEnable()
    {
        // Each subscription here is matched by an unsubscribe in OnDisable.
        EventManager.StartListening(Events.StateChanged, OnStateChanged);
        EventManager.StartListening(Events.NewJigCreated, OnNewJigCreated);
        EventManager.StartListening(Events.JigLoaded, OnJigloaded);
    }

    private void OnDisable()
    {
        EventManager.StopListening(Events.StateChanged, OnStateChanged);
        EventManager.StopListening(Events.NewJigCreated, OnNewJigCreated);
        EventManager.StopListening(Events.JigLoaded, OnJigloaded);
    }
    private void OnNewJigCreated(object target, object data)
    {
        // A new jig empties both stacks, while loading a jig only resets HasChanges and leaves the
        // stacks as they were.
        ClearHistory();
        HasChanges = false;
    }

    private void OnJigloaded(object arg0, object arg1)
    {
        HasChanges = false;
    }
}
