using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen;
using QuanoRen.Actions;
using QuanoRen.Extensions;
using QuanoRen.JigElements;
using QuanoRen.UI;
using QuanoRen.Core.Transitions;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

public class StageManager : JigSingleton<StageManager>
{
    public static event Action OnPreviewLimitReachedEvent;

    public static void InvokePreviewLimitReached()
    {
        OnPreviewLimitReachedEvent?.Invoke();
    }

    private Coroutine _stepTweenCoroutine;
    private StepTransitionHost _transitionHost;

    /// <summary>
    /// Shared preview player for animation preview.
    /// </summary>
    private AnimationPreviewPlayer _previewPlayer;

    public StepTransitionHost TransitionHost
    {
        get
        {
            if (_transitionHost == null)
            {
                _transitionHost = gameObject.AddComponent<StepTransitionHost>();
            }
            return _transitionHost;
        }
    }

    /// <summary>
    /// Singleton preview player for animation preview.
    /// Created on first access.
    /// </summary>
    public AnimationPreviewPlayer PreviewPlayer
    {
        get
        {
            if (_previewPlayer == null)
            {
                _previewPlayer = gameObject.AddComponent<AnimationPreviewPlayer>();
            }
            return _previewPlayer;
        }
    }

    /// <summary>
    /// True when either the step loop or the preview player is playing.
    /// Callers should check this before starting animation preview to avoid conflicts.
    /// </summary>
    public bool IsPlaybackActive =>
        (_previewPlayer != null && _previewPlayer.IsPlaying)
        || (_transitionHost != null && _transitionHost.IsPlaying);

    public override void Awake()
    {
        base.Awake();
        // Ensure the preview player is created early so it's ready for the first preview.
        _ = PreviewPlayer;
    }

    public bool IsLoadingStage { get; private set; }

    /// <summary>
    /// This never returns null. Missing stage data is replaced with fresh, empty containers and an
    /// error is logged.
    /// </summary>
    public List<StageData> Stages
    {
        get
        {
            if (JigSingleton<DataManager>.Instance.JigData.JigStageData == null)
            {
                Debug.LogError("JigStageData was null!!!");
                JigSingleton<DataManager>.Instance.JigData.JigStageData = new JigStageData();
            }

            if (JigSingleton<DataManager>.Instance.JigData.JigStageData.Stages == null)
            {
                Debug.LogError("Stages was null!!!");
                JigSingleton<DataManager>.Instance.JigData.JigStageData.Stages = new List<StageData>();
            }

            return JigSingleton<DataManager>.Instance.JigData.JigStageData.Stages;
        }
    }

    public bool HasStage => Stages is { Count: > 0 };

    public int StageCount => Stages.Count;

    /// <summary>
    /// This is never -1. A CurrentStage that is null or not in the list reads as 0.
    /// </summary>
    public int CurrentStageIndex => Stages.IndexOf(CurrentStage) == -1 ? 0 : Stages.IndexOf(CurrentStage);

    public StageData CurrentStage { get; set; }

    /// <summary>
    /// The resolved transition that was used to arrive at the current step.
    /// Set by NavigateWithTransitionDuration. Cleared (null) when the step is loaded
    /// without a resolved transition.
    /// </summary>
    public QuanoRen.Core.Data.TransitionData LastArrivalTransition { get; set; }

    public string CurrentStageSoundUrl => CurrentStage?.StageSound?.GetUrl(true);

    /// <summary>
    /// These stage lists return null rather than an empty list when there is nothing to return.
    /// </summary>
    public List<StageData> AllStagesExceptCurrent => Stages.Count > 1 ? Stages.Where(s => Stages.IndexOf(s) != CurrentStageIndex).ToList() : null;

    public List<StageData> PreviousStages => CurrentStageIndex - 1 >= 0 ? Stages.Where(s => Stages.IndexOf(s) < CurrentStageIndex).ToList() : null;

    public StageData PreviousStage => CurrentStageIndex - 1 >= 0 ? Stages[CurrentStageIndex - 1] : null;

    public StageData FollowingStage => Stages.Count > CurrentStageIndex + 1 ? Stages[CurrentStageIndex + 1] : null;

    public List<StageData> FollowingStages => Stages.Count > CurrentStageIndex + 1 ? Stages.Where(s => Stages.IndexOf(s) > CurrentStageIndex).ToList() : null;


    /// <summary>
    /// Get's a JigStage by it's UID
    /// </summary>
    /// <param name="stageUID"></param>
    /// <returns>Returns -1 if no stage by the provided UID was found</returns>
    public int GetStageIndexFromUID(string stageUID)
    {
        // Find yields null for an unknown UID, and IndexOf(null) then gives -1 unless the list
        // holds a null entry.
        var stageIndex = JigSingleton<StageManager>.Instance.Stages.Find(s => s.UID == stageUID);
        return Stages.IndexOf(stageIndex);
    }

    /// <summary>
    /// Gets the data for the current stage for the provided element
    /// </summary>
    public ElementStageData GetElementDataForCurrentStage(GameObject element)
    {
        return GetElementDataForStage(element, CurrentStageIndex);
    }

    /// <summary>
    /// Does the current stage have an existing data for the provided element?
    /// </summary>
    public bool CurrentStageHasElement(JigElement element)
    {
        return GetElementDataForCurrentStage(element.gameObject) != null;
    }

    /// <summary>
    /// Gets the data for a particular stage for the provided element
    /// </summary>
    public ElementStageData GetElementDataForStage(GameObject element, int stageIndex)
    {
        // Only the upper bound is checked, so stageIndex must not be negative.
        return stageIndex < Stages.Count ? GetElementDataForStage(element, Stages[stageIndex]) : null;
    }

    /// <summary>
    /// Gets the data from the provided stage for the provided element
    /// </summary>
    public ElementStageData GetElementDataForStage(GameObject element, StageData stage)
    {
        if (element == null || stage == null)
            return null;

        // Multi-select pivots and the scene root never get per-stage data.
        if (element.TryGetComponent(out MultiSelectPivotController _))
            return null;

        if (element.TryGetComponent(out SceneRootElement _))
            return null;

        stage.Elements ??= new Dictionary<GameObject, ElementStageData>();

        // A stored null entry counts as missing and is replaced.
        if (stage.Elements.TryGetValue(element, out var existing) && existing != null)
            return existing;

        // Missing data is created and stored in the stage, so this getter can add entries.
        var createdData = new ElementStageData();
        createdData = createdData.RecreateDeletedData(element);

        // Prefer the parent that the element has been assigned on another stage
        if (Stages != null && Stages.Count > 1)
        {
            // The first other stage in list order that has data for the element decides its
            // parent.
            foreach (StageData otherStage in Stages)
            {
                if (otherStage != stage && otherStage.Elements.TryGetValue(element, out var otherElementStageData))
                {
                    createdData.ParentModelUID = otherElementStageData.ParentModelUID;
                    createdData.ParentName = otherElementStageData.ParentName;
                    createdData.ParentObject = otherElementStageData.ParentObject;
                    break;
                }
            }
        }

        stage.Elements[element] = createdData;
        return createdData;
    }

    public StageData AddBlankStage()
    {
        AddStage(new StageData());
        return Stages.Last();
    }

    public StageData AddStage(StageData stage)
    {
        Stages.Add(stage);
        return Stages.Last();
    }

    public StageData InsertStage(int index, StageData stage)
    {
        Stages.Insert(index, stage);
        return Stages[index];
    }

    public void DeleteStage(StageData stage)
    {
        Stages.Remove(stage);
    }

    public void DeleteStageAtIndex(int stageIndex)
    {
        // Actions are cleaned up while the index still refers to the stage being deleted. After
        // RemoveAt it would point at the next stage.
        JigSingleton<AppActionManager>.Instance.RemovedUnusedActions(stageIndex);
        Stages.RemoveAt(stageIndex);
        DataManager.JigModelData.RebuildModelsTextureLists();
    }

    public void SetCurrentStage(string stageUID, bool load = true, bool tween = true)
    {
        if (Stages == null || stageUID.IsNullOrEmpty())
            return;

        int index = Stages.FindIndex(stage => stage.UID == stageUID);
        if (index == -1)
        {
            Debug.LogError("Couldn't find stage data for id " + stageUID);
            return;
        }

        SetCurrentStage(index, load, tween);
    }

    /// <summary>
    /// Sets the current stage by it's index number
    /// </summary>
    /// <param name="stageIndex"></param>
    /// <param name="load"></param>
    /// <param name="tween"></param>
    /// <param name="triggerEvent"></param>
    public void SetCurrentStage(int stageIndex, bool load = true, bool tween = true, bool triggerEvent = true, bool cancelAutoplay = true, float? tweenSpeed = null, EaseFunction transitionEase = null)
    {
        // An index past the end or an empty list returns silently. A negative index is logged
        // below.
        if (Stages == null || stageIndex >= Stages.Count || Stages.Count == 0)
            return;

        if (stageIndex < 0)
        {
            Debug.LogError($"Tried to call SetCurrentStage but targetStep was {stageIndex}");
            return;
        }

        // When cancelAutoplay is true, stop the transition host (new navigation cancels autoplay).
        if (cancelAutoplay && TransitionHost.IsPlaying)
        {
            TransitionHost.StopPlayback();
        }

        // Clear LastArrivalTransition unless the step is being loaded with a resolved transition.
        if (transitionEase == null)
            LastArrivalTransition = null;

        // Stopping the pending coroutine keeps StageTransitionTweenFinished from firing for a
        // navigation that has been superseded.
        if (_stepTweenCoroutine != null)
        {
            StopCoroutine(_stepTweenCoroutine);
            _stepTweenCoroutine = null;
        }

        // This guarantees there is a stage being left before LoadStage runs.
        CurrentStage ??= Stages[0];

        // By this point autoplay is already stopped and LastArrivalTransition cleared, even when
        // the limit below blocks the navigation.
        if (JigSingleton<DataManager>.Instance.JigData.BrandingData.HasMaxStepLimit)
        {
            // stageIndex + 1 is the one-based step number. With ViewJigStepMax 3, indices 0 to 2
            // load and index 3 only raises the limit event, and only in View.
            if (stageIndex + 1 > JigSingleton<DataManager>.Instance.JigData.BrandingData.Subscription.ViewJigStepMax)
            {
                if (JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View)
                {
                    InvokePreviewLimitReached();
                    return;
                }
            }
        }

        // LoadStage must run before CurrentStage is reassigned below, because it reads
        // CurrentStageIndex as the stage being left to build From tweens, hidden-state changes and
        // spin continuity.
        if (load)
        {
            LoadStage(stageIndex, tween, tweenSpeed, transitionEase);
        }

        CurrentStage = Stages[stageIndex];
        // The camera moves to the stage viewpoint only in View or in flat AR mode.
        if (JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View || JigSingleton<ARManager>.Instance.CurrentMode == ARManager.ViewingMode.Flat)
        {
            JigSingleton<ViewpointManager>.Instance.MoveToViewpoint(CurrentStage);
        }

        if (triggerEvent)
            EventManager.TriggerEvent(Events.StageChanged, null, stageIndex);
    }

    /// <summary>
    /// Sets the current stage by reference
    /// </summary>
    /// <param name="stage"></param>
    /// <param name="triggerEvent"></param>
    /// <param name="load"></param>
    public void SetCurrentStage(StageData stage, bool triggerEvent = true, bool load = true)
    {
        // A stage that is not in the list gives index -1, which is logged and ignored.
        SetCurrentStage(Stages.IndexOf(stage), load: load, triggerEvent: triggerEvent);
    }

    public void SetCurrentStageToLast()
    {
        SetCurrentStage(StageCount - 1);
    }

    public void SetCurrentStageToFirst()
    {
        SetCurrentStage(0);
    }

    /// <summary>
    /// Sets the current stage to the following stage in the order of the stage index.
    /// </summary>
    /// <param name="loop">Should it loop back to the 1st stage if on the 1st.</param>
    public void SetCurrentStageToNext(bool loop = false)
    {
        // With fewer than two stages there is nothing to move between.
        if (StageCount < 2) return;

        bool inView = JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View;

        if (JigSingleton<DataManager>.Instance.JigData.BrandingData.HasMaxStepLimit)
        {
            // While the step limit applies and the project has more stages than the limit, the
            // sequencer is bypassed and loop is ignored. With a limit of 3, index 2 raises the
            // limit event instead of advancing.
            if (StageCount > JigSingleton<DataManager>.Instance.JigData.BrandingData.Subscription.ViewJigStepMax)
            {
                if (CurrentStageIndex < JigSingleton<DataManager>.Instance.JigData.BrandingData.Subscription.ViewJigStepMax - 1)
                {
                    NavigateWithTransitionDuration(CurrentStageIndex + 1, CurrentStageIndex);
                    return;
                }
                else
                {
                    InvokePreviewLimitReached();
                    return;
                }
            }
        }

        if (CurrentStageIndex < StageCount - 1)
        {
            // In View the sequencer picks both the next step and the transition to use. Elsewhere
            // it is a plain +1 using the current step's transition. A result at or past StageCount
            // counts as running off the end.
            int nextStep = inView ? TransitionHost.Sequencer.GetEffectiveNextStep(CurrentStageIndex, StageCount) : CurrentStageIndex + 1;
            int transitionIdx = inView ? TransitionHost.Sequencer.GetEffectiveTransitionIndex(CurrentStageIndex, StageCount, 1) : CurrentStageIndex;
            if (nextStep < StageCount)
                NavigateWithTransitionDuration(nextStep, transitionIdx);
            else if (loop)
                NavigateWithTransitionDuration(0, transitionIdx);
        }
        else if (loop)
        {
            // Wrapping from last back to first.
            NavigateWithTransitionDuration(0, CurrentStageIndex);
        }
    }

    /// <summary>
    /// Sets the current step to the previous StageData in the order of the stage index.
    /// </summary>
    /// <param name="loop">Should it loop back to the last stage if on the last.</param>
    public void SetCurrentStageToPrevious(bool loop = false)
    {
        if (StageCount < 2) return;

        bool inView = JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View;

        if (JigSingleton<DataManager>.Instance.JigData.BrandingData.HasMaxStepLimit)
        {
            if (StageCount > JigSingleton<DataManager>.Instance.JigData.BrandingData.Subscription.ViewJigStepMax)
            {
                // Transition i sits between steps i and i + 1, so going back uses the lower step's
                // index. Going forward from i also uses i.
                if (CurrentStageIndex > 0)
                {
                    NavigateWithTransitionDuration(CurrentStageIndex - 1, CurrentStageIndex - 1);
                    return;
                }
                else
                {
                    InvokePreviewLimitReached();
                    return;
                }
            }
        }

        if (CurrentStageIndex > 0)
        {
            int prevStep = inView ? TransitionHost.Sequencer.GetEffectivePreviousStep(CurrentStageIndex, StageCount) : CurrentStageIndex - 1;
            int transitionIdx = inView ? TransitionHost.Sequencer.GetEffectiveTransitionIndex(CurrentStageIndex, StageCount, -1) : CurrentStageIndex - 1;
            NavigateWithTransitionDuration(prevStep, transitionIdx);
        }
        else if (loop)
        {
            // Wrapping from first back to last.
            int loopTarget = inView ? TransitionHost.Sequencer.ResolveGroupEntry(StageCount - 1) : StageCount - 1;
            NavigateWithTransitionDuration(loopTarget, StageCount - 1);
        }
    }

    /// <summary>
    /// Navigates to a step using the duration and easing of the transition at the given index.
    /// Outside the viewer the step is loaded without a resolved transition.
    /// </summary>
    public void NavigateWithTransitionDuration(int targetStep, int transitionIndex, bool cancelAutoplay = true)
    {
        if (targetStep < 0)
        {
            Debug.LogError($"Tried to call NavigateWithTransitionDuration but targetStep was {targetStep}");
            return;
        }

        // Outside View the ease is null, so SetCurrentStage clears LastArrivalTransition.
        if (JigSingleton<GameManager>.Instance.CurrentView != GameManager.AppView.View)
        {
            SetCurrentStage(targetStep, cancelAutoplay: cancelAutoplay);
            return;
        }

        var stageData = JigSingleton<DataManager>.Instance != null
            ? JigSingleton<DataManager>.Instance.JigData?.JigStageData
            : null;
        if (stageData == null)
        {
            SetCurrentStage(targetStep, cancelAutoplay: cancelAutoplay);
            return;
        }

        var rawOverrides = stageData.TransitionOverrides;
        // For example, 5 stages give a totalSteps of 4.
        int totalSteps = StageCount - 1;
        var resolved = QuanoRen.Core.Data.TransitionData.ResolveByIndex(rawOverrides, transitionIndex, totalSteps);
        // If the resolved transition has no duration of its own, the global GameManager.TweenSpeed
        // is used.
        var duration = resolved.HasTransitionDuration
            ? resolved.TransitionDuration
            : JigSingleton<GameManager>.Instance.TweenSpeed;
        var ease = QuanoRen.Core.Transitions.TransitionExecutor.MapEasingFunction(resolved.EasingType);

        // This must be set before SetCurrentStage, which keeps it only when a non-null ease is
        // passed in.
        LastArrivalTransition = resolved;
        SetCurrentStage(targetStep, true, true, true, cancelAutoplay, duration, ease);
    }

    public void CreateInitialBlankStage()
    {
        CurrentStage = AddBlankStage();
    }

    public void CreateInitialStageWithElements(List<JigElement> elements)
    {
        CurrentStage = AddStage(new StageData(elements));
    }

    public void AddModel(List<JigElement> elements)
    {
        // The first model added to an empty project creates the initial stage.
        if (!Stages.Any())
        {
            CreateInitialStageWithElements(elements);
            return;
        }

        foreach (var stage in Stages)
        {
            if (stage == null)
                continue;

            foreach (var element in elements)
            {
                if (element == null)
                    continue;

                if (!stage.Elements.ContainsKey(element.gameObject))
                {
                    var data = new ElementStageData(element.gameObject);
                    // New inner parents start hidden on every stage except the current one.
                    if (element.IsInnerParent() && stage != CurrentStage)
                        data.Hidden = true;

                    stage.Elements[element.gameObject] = data;
                }
            }
        }

        // Saving afterwards records the live transforms of the new elements on the current stage.
        SaveCurrentStage();
    }

    public void RemoveElement(GameObject element)
    {
        foreach (StageData stage in Stages)
        {
            stage.Elements.Remove(element);
        }
    }

    public void ReplaceElement(GameObject target, GameObject source)
    {
        if (target == null || source == null)
            return;

        // Saving first makes the target's current-stage data match its live state before it is
        // cloned. Every stage must already hold data for target, or the indexer throws.
        SaveCurrentStage();

        foreach (var stage in Stages)
        {
            stage.Elements[source] = stage.Elements[target].Clone();
        }

        LoadStage(CurrentStage, true, false);
    }

    private bool WillContinueSpinningOnStage(StageData targetStage, ElementStageData currentStageData, ElementStageData targetStageData)
    {
        if (currentStageData == null || targetStageData == null || CurrentStageIndex == Stages.IndexOf(targetStage))
            return false;

        // Spin carries over only when moving to a different stage where both stages spin with the
        // same rotation and axis. Speed is compared later in UpdateAutospin.
        return currentStageData.AutoSpinOnThisStage &&
               targetStageData.AutoSpinOnThisStage &&
               currentStageData.Rotation == targetStageData.Rotation &&
               currentStageData.AutoSpinAxis == targetStageData.AutoSpinAxis;
    }

    private void LoadStage(int stageIndex, bool tween = true, float? tweenSpeed = null, EaseFunction transitionEase = null)
    {
        LoadStage(Stages[stageIndex], tween, false, tweenSpeed: tweenSpeed, transitionEase: transitionEase);
    }

    private IEnumerator CRWaitForStageTween(float tweenDuration)
    {
        // Even a zero duration defers the event by at least a frame.
        yield return new WaitForSeconds(tweenDuration);
        EventManager.TriggerEvent(Events.StageTransitionTweenFinished);
    }

    public void LoadStage(StageData stage, bool tween = false, bool fromHistory = false, float? tweenSpeed = null, EaseFunction transitionEase = null)
    {
        IsLoadingStage = true;
        // When tween is false the duration is 0, so everything snaps into place. tweenSpeed
        // overrides the global TweenSpeed.
        var tweenDuration = tween ? tweenSpeed ?? JigSingleton<GameManager>.Instance.TweenSpeed : 0f;
        var tweenEase = transitionEase;
        var stageIndex = Stages.IndexOf(stage);
        // Reloading the stage that is already current forces materials to be reapplied in
        // LoadMaterialProperties.
        var reloadingStep = CurrentStageIndex >= 0 && stageIndex == CurrentStageIndex;

        // Projects created before format version 10 only move elements whose hidden state is
        // unchanged, and defer updates for elements being hidden.
        var backwardCompatible = JigSingleton<DataManager>.Instance.JigData.JigMetaData.FormatVersionAtCreation < 10f;

        // The instruction text updates even when no model is loaded.
        JigSingleton<UIController>.Instance.MainCanvasController.StageInstructionPanelController.InputField.text = stage.StageInstructions;

        if (JigSingleton<GameManager>.Instance.RootParent == null) return;
        // Completing leftover tweens first stops them from fighting the new ones and leaves
        // elements at their final values.
        JigSingleton<GameManager>.Instance.CompleteAllTweens();
        LoadParentingData(stage, fromHistory);

        var t = JigSingleton<GameManager>.Instance.RootParent.transform;
        var stageMove = t.DOLocalMove(stage.StagePosition, tweenDuration, _tweenTolerance);
        var stageRotate = t.DOLocalRotate(stage.StageRotation, tweenDuration, _tweenTolerance);
        var stageScale = t.DOScale(stage.StageScale, tweenDuration, _tweenTolerance);

        if (tweenEase != null)
        {
            stageMove?.SetEase(tweenEase);
            stageRotate?.SetEase(tweenEase);
            stageScale?.SetEase(tweenEase);
        }

        if (_stepTweenCoroutine != null)
        {
            StopCoroutine(_stepTweenCoroutine);
            _stepTweenCoroutine = null;
        }
        // Restarting the coroutine here means the finished event fires once, for the latest load
        // only.
        _stepTweenCoroutine = StartCoroutine(CRWaitForStageTween(tweenDuration));

        // First off, we need to move the objects to where they were just before moving to the next stage.
        // Without this, the starting position of our tween is based on where the model was at the last time this stage was loaded.
        // We'll then reload the rest of the elements on the next step, which will tween them from there to the stage.
        bool isLoadingAdjacentForwardStage = CurrentStageIndex > stageIndex && stageIndex != -1;
        if (isLoadingAdjacentForwardStage)
        {
            foreach (JigElement element in JigSingleton<ElementManager>.Instance.JigElements)
            {
                if (element == null)
                    continue;

                ElementStageData currentStageData = GetElementDataForStage(element.gameObject, CurrentStageIndex);
                ElementStageData newStageData = GetElementDataForStage(element.gameObject, stage);

                if (currentStageData == null || newStageData == null)
                    continue;

                // In older projects, elements whose hidden state changes are left where they are.
                if (backwardCompatible && currentStageData.Hidden != newStageData.Hidden)
                    continue;

                element.transform.localPosition = newStageData.Position;

                // Keep the current spin orientation if this object is continuing to spin during a small navigation.
                if (!WillContinueSpinningOnStage(stage, currentStageData, newStageData))
                    element.transform.localRotation = newStageData.Rotation;

                // A zero scale counts as unset and is replaced by one.
                element.transform.localScale = newStageData.Scale != Vector3.zero ? newStageData.Scale : Vector3.one;
            }
            // Parenting goes back to the stage being left while the tweens run. The target stage's
            // parenting is applied by LoadParentingDataAsync once elements stop tweening.
            LoadParentingData(Stages[CurrentStageIndex], false);
        }

        // Elements are ordered by how many JigElement components sit at or above them, so parents
        // are handled before children. For example, a top-level element counts 1 and its child
        // counts 2. Null or destroyed entries sort last with int.MaxValue.
        foreach (var element in JigSingleton<ElementManager>.Instance.JigElements.OrderBy(e => e == null || e.transform == null ? int.MaxValue : e.transform.GetComponentsInParent<JigElement>(true).Length))
        {
            if (element == null)
                continue;

            var data = GetElementDataForStage(element.gameObject, stage);
            var currentStageData = GetElementDataForStage(element.gameObject, CurrentStageIndex);

            // Data is created on demand, so this skips only elements that never get stage data.
            if (data == null || currentStageData == null)
                continue;

            element.TryGetTextElement(out var textElement);

            Tweener positionTween = null;
            Tweener rotationTween = null;
            Tweener scaleTween = null;
            // The sequence only keeps time. This empty tween makes it last tweenDuration, so its
            // onComplete callbacks fire at the end of the transition even though the transform
            // tweens are never joined to it.
            var sequence = DOTween.Sequence();
            sequence.Join(DOTween.To(() => 0, x => { }, 0, tweenDuration));

            // Kill(true) completes the previous sequence before dropping it, so deferred
            // onComplete work from an interrupted load (final transforms, spin, labels) still
            // runs.
            if (element.LoadStageSeq != null)
            {
                element.LoadStageSeq.Kill(true);
                element.LoadStageSeq = null;
            }
            element.LoadStageSeq = sequence;

            bool continuingSpin = false;

            // When the element comes out of a parent (element will eventually be made visible in this function), set the position and rotation as if it is where it should be on the next stage.
            // Then by the end of the tween it will animate to the next stage (or current stage if on the next stage and jumping backwards) transform data.
            // For example, if element already exists on the current stage and you're trying to animate from the disappearing parent to the element's new position, this makes sure
            // it's starting at the parent's pivot before animating towards its new position. 
            if (backwardCompatible && currentStageData.Hidden && !data.Hidden)
            {
                SetElementTransformForStage(element, data);
            }

            if (!element.IsInnerParent())
            {
                JigSingleton<AppActionManager>.Instance.RefreshActionEffects(element, stage);
            }

            // Newer projects always tween transforms. Older ones only do so when the hidden state
            // is unchanged.
            if (!backwardCompatible || currentStageData.Hidden == data.Hidden)
            {
                if (WillContinueSpinningOnStage(stage, currentStageData, data))
                    continuingSpin = true;
                else
                    element.StopSpinning();

                if (isLoadingAdjacentForwardStage)
                {
                    // With From() the element jumps to the stage being left and animates back to
                    // the transform set in the snap loop above.
                    positionTween = element.transform.DOLocalMove(currentStageData.Position, tweenDuration, _tweenTolerance).From();

                    // If continuing to spin, there may be a discontinuity in target orientation if jumping backwards, so don't change orientation in that case.
                    if (!continuingSpin)
                        rotationTween = element.transform.DOLocalRotateQuaternion(currentStageData.Rotation, tweenDuration, _tweenTolerance).From();

                    scaleTween = element.transform.DOScale(currentStageData.Scale != Vector3.zero ? currentStageData.Scale : Vector3.one, tweenDuration, _tweenTolerance)
                        .From();
                }
                else
                {
                    positionTween = element.transform.DOLocalMove(data.Position, tweenDuration, _tweenTolerance);

                    // If continuing to spin, there may be a discontinuity in target orientation if jumping backwards, so don't change orientation in that case.
                    if (!continuingSpin)
                        rotationTween = element.transform.DOLocalRotateQuaternion(data.Rotation, tweenDuration, _tweenTolerance);

                    scaleTween = element.transform.DOScale(data.Scale != Vector3.zero ? data.Scale : Vector3.one, tweenDuration, _tweenTolerance);
                }

                if (tweenEase != null)
                {
                    positionTween?.SetEase(tweenEase);
                    rotationTween?.SetEase(tweenEase);
                    scaleTween?.SetEase(tweenEase);
                }
            }

            if (!element.IsHiddenSelf && data.Hidden)
                element.Hide(true);
            else if (element.IsHiddenSelf && !data.Hidden)
                element.Show(true);

            if (!element.IsInnerParent())
            {
                // When an element becomes visible, the target material is applied instantly, its
                // colour is dropped to alpha 0, the renderer is enabled, and the material is then
                // tweened in. When it becomes hidden, it fades to alpha 0 and the target material
                // is loaded only when the fade ends.
                if (element is RenderedElement { HiddenStateChanged: true } rend)
                {
                    if (!rend.IsHiddenInHierarchy)
                    {
                        LoadMaterialProperties(data, rend, reloadingStep, 0, null);
                        Color materialColorClone = backwardCompatible ? data.Material.GetColor() : currentStageData.Material.GetColor();
                        rend.SetColor(materialColorClone.DuplicateWithAlpha(0), false, 0f, 0f, false, null, null);
                        rend.Renderer.enabled = true;
                        LoadMaterialProperties(data, rend, reloadingStep, tweenDuration, () => rend.UpdateRenderer(), tweenEase);
                    }
                    else
                    {
                        // Toggle renderer so the next one that starts enabled shows in front, if needed.
                        rend.Renderer.enabled = rend.Renderer.material.color.a > 0.001f;

                        Color materialColorClone = backwardCompatible ? rend.Renderer.material.color : data.Material.GetColor();
                        rend.SetColor(materialColorClone.DuplicateWithAlpha(0), false, tweenDuration, 0f, false,
                            () =>
                            {
                                LoadMaterialProperties(data, rend, reloadingStep, 0, null);
                                rend.UpdateRenderer();
                            }, tweenEase);
                    }
                }
                else if (element is RenderedElement rend2)
                {
                    LoadMaterialProperties(data, rend2, reloadingStep, tweenDuration, () => rend2.UpdateRenderer(), tweenEase);
                }
            }

            // If the hidden state changed (data.Hidden != currentStageData.Hidden from LoadStage)
            // then we need to move the fade out animation to the end of the entire sequence.
            if (!backwardCompatible || !element.HiddenStateChanged || !element.IsHiddenInHierarchy)
            {
                UpdateAutospin();
                UpdateDescriptionForThisStage();
                UpdateTextElementForNewStage();
            }
            else
            {
                // In older projects, an element being hidden gets its final transform and
                // per-stage updates only after the sequence ends.
                SetFinalTransformOnSequenceComplete();
                sequence.onComplete += delegate
                {
                    UpdateAutospin();
                    UpdateDescriptionForThisStage();
                    UpdateTextElementForNewStage();
                };
            }

            // Sound and raycast layers are handled only in AR.
            if (JigSingleton<GameManager>.Instance.IsAR)
            {
                element.Sound = data.Sound;
                if (!backwardCompatible || !element.IsHiddenInHierarchy)
                {
                    if (QuanoRen.Core.Data.JigSoundAsset.Exists(element.Sound))
                        JigSingleton<SoundManager>.Instance.PlaySound(element.gameObject, element.Sound.GetUrl(true), false, null, null);
                    else
                        JigSingleton<SoundManager>.Instance.StopWithFade(element.gameObject, false);
                }

                // Fully transparent elements without actions on this stage don't take raycasts.
                var elementColor = data.Material?.GetColor() ?? default(Color);
                if (elementColor.a < 0.001f)
                {
                    var stageActions = element.GetActionsForStage(stage, true, false).Item1;
                    if (stageActions == null || stageActions.IsNullOrEmpty())
                    {
                        element.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
                        // The continue skips the layer reset below.
                        continue;
                    }
                }

                element.gameObject.layer = JigSingleton<GameManager>.Instance.JigElementLayerMaskIndex;
            }

            void UpdateAutospin()
            {
                if (data.AutoSpinOnThisStage)
                {
                    // The spin restarts unless it carries over at the same speed. Index 0 always
                    // restarts it.
                    if (!continuingSpin || data.AutoSpinSpeed != currentStageData.AutoSpinSpeed || CurrentStageIndex == 0)
                    {
                        // If this load's rotation tween is still running, spinning starts only
                        // when it completes, so the spin doesn't fight the tween.
                        if (rotationTween != null && rotationTween.IsActive())
                            rotationTween.OnComplete(() => element.StartSpinning(data.AutoSpinAxis, data.AutoSpinSpeed));
                        else
                            element.StartSpinning(data.AutoSpinAxis, data.AutoSpinSpeed);
                    }
                }
                else
                {
                    element.StopSpinning();
                }
            }

            void UpdateDescriptionForThisStage()
            {
                element.CurrentStageDescription = data.Label;
                if (!element.IsInnerParent())
                {
                    // Description label on / off
                    element.SetDescriptionAlwaysOn(data.LabelOnForThisStage);

                    if (!element.IsSingleObjectModel() || element.transform.childCount == 0)
                    {
                        // Description panel visible on / off
                        bool panelActive = !string.IsNullOrEmpty(data.Label) && (data.LabelOnForThisStage || JigSingleton<GameManager>.Instance.CurrentTool == "Description" && element.IsSelected);
                        element.SetDescriptionPanelActive(panelActive);
                    }
                }
            }

            void UpdateTextElementForNewStage()
            {
                if (textElement == null)
                    return;

                // The text element may live on another object. Its own stage data is used, falling
                // back to this element's data.
                var tdata = textElement.gameObject == element.gameObject ? data : GetElementDataForStage(textElement.gameObject, stage) ?? data;
                textElement.SetForStage(tdata, doTween: true);
            }

            void SetFinalTransformOnSequenceComplete()
            {
                if (sequence == null || element == null || data == null)
                    return;

                // Store target values in local variables to avoid race conditions
                var finalPos = data.Position;
                var finalRot = data.Rotation;
                var finalScale = data.Scale;
                var finalElement = element;

                sequence.onComplete += () =>
                {
                    finalElement.transform.localPosition = finalPos;
                    // A carried-over spin keeps its current orientation.
                    if (!continuingSpin)
                        finalElement.transform.localRotation = finalRot;
                    finalElement.transform.localScale = finalScale;
                    sequence = null;
                };
            }
        }

        if (isLoadingAdjacentForwardStage)
            StartCoroutine(LoadParentingDataAsync(stage));


        // Since v8.7, inner elements are embedded into their parent with .Hide called on all elements via the element manager.
        // Version prior this was not done and because of this LoadParentingData didn't Hide the child objects because it
        // assumed that the Hides would be done via the model's internal stage data. So here we'll manually Hide all inner
        // elements that have no visible child. This is something we can remove when FormatVersion of 8.7 projects are gone.
        if (JigSingleton<DataManager>.Instance.JigData.FormatVersion <= 8.7)
        {
            foreach (var element in JigSingleton<ElementManager>.Instance.JigElements)
            {
                if (element.IsInnerParent())
                {
                    var allChildren = element.gameObject.GetComponentsInChildrenOnly<JigElement>(true, true);
                    // An inner parent with no children, or with all children hidden, is hidden.
                    if (!allChildren.Any(x => !x.IsHiddenSelf))
                        element.Hide(true);
                }
            }
        }

        IsLoadingStage = false;
    }

    /// <summary>
    /// Only applies changed properties - all stages are saved with entire list of material properties so compares each against eachother to determine
    /// which are actually changing between stages, if any.
    /// </summary>
    private void LoadMaterialProperties(ElementStageData targetData, RenderedElement element, bool reloadingStep, float tweenDuration, Action callback = null, EaseFunction ease = null)
    {
        // Make sure player video is unassigned from a renderer when unloaded/switching to other model.
        element.SetVideo(null, false, false);

        if (targetData?.Material == null)
            return;

        // Only an ID above 0 swaps the material. Anything else only applies properties.
        if (targetData.Material.ID > 0)
        {
            var newMatData = DataManager.JigModelData.Material(targetData.Material.ID);
            var curMatData = element == null ? null : DataManager.JigModelData.Material(element.CurrentMaterialID);
            if (newMatData != null)
            {
                // The material is swapped only when it differs or the step is being reloaded.
                if (newMatData.Id != curMatData?.Id || reloadingStep)
                {
                    // Cache the current rendered colour immediately before calling SetMaterial,
                    // because Current Color property may get overwritten by the call.
                    var renderer = element.Renderer;
                    bool canRestorePreviousColor = TryGetPreviousColorForTween(tweenDuration, renderer, targetData.Material, out var previousColor);

                    element.SetMaterial(newMatData.Id);
                    if (canRestorePreviousColor)
                        renderer.material.color = previousColor;
                }
            }
        }

        if (targetData.Material.Properties == null)
            return;

        var properties = targetData.Material.GetAllProperties();

        // Set the color property first so the shader has a new target color to transition towards when all property animations start at the same time.
        if (targetData.Material.TryGetProperty("_Color", ShaderPropertyType.Color, out var matProperty))
            element.ApplyMaterialProperty(matProperty, tweenDuration: tweenDuration, callback: callback, ease: ease);

        // _Color was applied above, so it is skipped here.
        for (int i = properties.Count - 1; i >= 0; i--)
        {
            if (properties[i].Type != ShaderPropertyType.Color || properties[i].Name != "_Color")
                element.ApplyMaterialProperty(properties[i], tweenDuration: tweenDuration, callback: callback, ease: ease);
        }
    }

    /// <summary>
    /// The colour is restored only when a tween will run, a renderer and material exist, and both
    /// the target data and the material define _Color.
    /// </summary>
    private static bool TryGetPreviousColorForTween(float tweenDuration, Renderer renderer, StageMaterialData targetMaterialData, out Color previousColor)
    {
        previousColor = default;

        if (tweenDuration <= 0f)
            return false;

        if (renderer == null)
            return false;

        var renderMaterial = renderer.material;
        if (renderMaterial == null)
            return false;

        if (targetMaterialData.Properties == null)
            return false;

        if (!targetMaterialData.HasProperty("_Color", ShaderPropertyType.Color))
            return false;

        return renderMaterial.TryGetColor("_Color", out previousColor);
    }

    public IEnumerator LoadParentingDataAsync(StageData stage)
    {
        // The target stage's parenting is applied only once every element has finished tweening.
        yield return new WaitUntil(JigSingleton<GameManager>.Instance.ElementsAreDoneTweening);
        LoadParentingData(stage, false);
    }


    // Keep track of parents and children to make sure they're assigned in order.
    // For example change all parents used at some point to these stages so that they're always the right children of the right parents.
    public void LoadParentingData(StageData stage, bool fromHistory)
    {
        foreach (var element in stage.Elements.Keys.Select(e => e.JigElement()).Where(e => e != null))
        {
            var parent = GetElementDataForStage(element.gameObject, stage).ParentObject;
            // From history, reparenting goes through ElementManager and only when a stored parent
            // exists and differs from the current one. Otherwise the stored parent is set
            // directly, even when it is null.
            if (fromHistory)
            {
                if (parent != null)
                {
                    if (element.transform.parent != parent)
                        JigSingleton<ElementManager>.Instance.ParentElement(parent.JigElement(), element);
                }
            }
            else
            {
                element.SetParentElement(parent);
            }
        }

        // If the nested reparenting hasn't settled after 2 seconds, the pass logs an error and
        // gives up.
        var s = new System.Diagnostics.Stopwatch();
        s.Start();

        // Move children with parents in reverse order, so latest parents move first - parent index order isn't great check though.
        // Keep repeating until there aren't any left to assign (clear out multiple levels of parenting).
        while (stage.Elements.Keys
                   .Select(e => e.JigElement())
                   .Where(e => e != null && e.ParentObject == JigSingleton<GameManager>.Instance.RootParent)
                   .Any(element => (GetElementDataForStage(element.gameObject, stage).ParentObject != JigSingleton<GameManager>.Instance.RootParent)))
        {
            if (s.ElapsedMilliseconds > 2000)
            {
                JLogger.LogError(JigErrorType.JigLoading, "Infinite loop. Something went wrong  the parenting.");
                return;
            }

            foreach (JigElement element in stage.Elements.Keys
                         .Select(e => e.JigElement())
                         .Where(e => e != null && e.ParentObject == JigSingleton<GameManager>.Instance.RootParent &&
                                     GetElementDataForStage(e.gameObject, stage).ParentObject != JigSingleton<GameManager>.Instance.RootParent))
            {
                GameObject element2change = GetElementDataForStage(element.gameObject, stage).ParentObject;

                if (fromHistory)
                {
                    if ((element2change != null) && (element.transform.parent != element2change))
                    {
                        JigSingleton<ElementManager>.Instance.ParentElement(element2change.JigElement(), element);
                    }
                }
                else
                {
                    element.SetParentElement(GetElementDataForStage(element.gameObject, stage).ParentObject);
                }
            }
        }
    }

    private void SaveStage(StageData stage)
    {
        if (stage == null)
        {
            Debug.Log("You are trying to save a NULL stage");
            return;
        }

        // Tweens are completed first so the values captured here are final values, not mid-tween
        // ones.
        JigSingleton<GameManager>.Instance.CompleteAllTweens();
        LoadParentingData(stage, false);

        if (JigSingleton<GameManager>.Instance.RootParent == null)
        {
            Debug.Log("Tried to save a stage with no model");
            return;
        }

        stage.StagePosition = JigSingleton<GameManager>.Instance.RootParent.transform.localPosition;
        stage.StageRotation = JigSingleton<GameManager>.Instance.RootParent.transform.localRotation;
        stage.StageScale = JigSingleton<GameManager>.Instance.RootParent.transform.localScale;

        // Keys come from CurrentStage but are written to stage, so stage must hold every one of
        // those keys.
        foreach (var element in CurrentStage.Elements.Keys)
        {
            if (element != null)
                stage.Elements[element].ParentObject = element.GetComponent<JigElement>().ParentObject;
        }

        foreach (var element in CurrentStage.Elements.Keys)
        {
            if (element == null)
                continue;
            var jigElement = element.JigElement();

            // Element tweens are finished first so Update records their end values.
            if (jigElement != null && jigElement.IsTweening())
                jigElement.DOComplete(false);

            stage.Elements[element]?.Update(element);
        }
    }

    /// <summary>
    ///Method to move the stages of the order of stage list to another index
    /// </summary>
    public void MoveStages(int index)
    {
        // This moves the current stage to index and shifts the rest. For example, [A,B,C,D] with B
        // current and index 3 gives [A,C,D,B], with B loaded at 3.
        int targetstageindex = CurrentStageIndex;
        if (index == targetstageindex || index < 0 || index >= StageCount)
            return;

        StageData temp = Stages[targetstageindex];
        Stages.RemoveAt(targetstageindex);
        Stages.Insert(index, temp);

        SetCurrentStage(index);
        return;
    }

    /// <summary>
    /// Method to rearrange the order of the stage list
    /// </summary>
    /// <param name="up"> Depending in the bool passed will move the stage on an index higher or lower</param>
    public void MoveStages(bool up)
    {
        // This swaps the current stage with a neighbour, where up means the higher index. Both
        // slots receive clones, so references to the old StageData objects are no longer in the
        // list. At either end nothing moves and the current stage is just reloaded.
        StageData tempstage = Stages[CurrentStageIndex].Clone();

        if (up && CurrentStageIndex < StageCount - 1)
        {
            int targetIndex = CurrentStageIndex + 1;
            Stages[CurrentStageIndex] = Stages[targetIndex].Clone();
            Stages[targetIndex] = tempstage;
            CurrentStage = Stages[targetIndex];
        }
        else if (!up && CurrentStageIndex > 0)
        {
            int targetIndex = CurrentStageIndex - 1;
            Stages[CurrentStageIndex] = Stages[targetIndex].Clone();
            Stages[targetIndex] = tempstage;
            CurrentStage = Stages[targetIndex];
        }

        SetCurrentStage(Stages.IndexOf(CurrentStage));
    }

    public void SaveCurrentStage()
    {
        SaveStage(CurrentStage);
    }

    public void SetElementTransformForStage(JigElement element, ElementStageData stageData)
    {
        if (element == null || stageData == null)
            return;

        element.transform.SetLocalPositionAndRotation(stageData.Position, stageData.Rotation);
        element.transform.localScale = stageData.Scale;
    }

    public bool DoesCurrentStageHaveEffects()
    {
        int count = CurrentStage.Elements.Count;
        List<ElementStageData> elements = CurrentStage.Elements.Values.ToList();
        for (int i = 0; i < count; i++)
        {
            if (elements[i].HasEffect)
                return true;
        }

        return false;
    }

    public string GenerateStageUID()
    {
        string newUID;
        // This retries until the UID is not used by any stage.
        do
        {
            newUID = JigUtilities.GenerateShortGuid();
        }
        // Recreate if UID is already being used
        while (Stages.Any(s => s.UID == newUID));

        return newUID;
    }


    private float _tweenTolerance = 0.00001f;
}
