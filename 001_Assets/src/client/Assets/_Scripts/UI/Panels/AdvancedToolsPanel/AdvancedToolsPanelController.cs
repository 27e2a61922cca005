/*
 * A sliding side panel that shows a different set of property sub-panels for each layout mode:
 * Object, Steps, Transition, Animation or Pivot. Mode changes come from scene selection events,
 * step multi-selection, transition selection and animation-group selection. Each of them goes
 * through SetLayoutMode and then SetLayoutForSelection, which refreshes the header labels and
 * toggles the sub-panels. A transition selection and an animation-group selection exclude each
 * other: choosing one clears the other, with this panel's handlers briefly unsubscribed while it
 * does. Event subscriptions are made in OnEnable and undone in OnDisable, except the
 * step-selection handlers, which InitStepSelection attaches and OnDestroy removes.
 */
using System.Collections.Generic;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.FeatureFlags;
using QuanoRen.JigElements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
  public class AdvancedToolsPanelController : InterfaceElement
  {
    [SerializeField] private RectTransform _rectTransform;
    [SerializeField] private ScrollRect _scrollRect;
    [SerializeField] private AdvancedTransformPanelController _transformPanel;
    [SerializeField] private AdvancedActionPanelController _actionPanel;
    [SerializeField] private MaterialPropertiesPanelController _materialPropertiesPanel;
    [SerializeField] private AdvancedPivotPanelController _pivotPanel;
    [SerializeField] private AdvancedViewpointPanelController _viewpointPanel;
    [SerializeField] private AdvancedTransitionPanelController _transitionPanel;
    [SerializeField] private AnimationPanelController _animationPanel;
    [SerializeField] private AnimationCreationPanelController _animationCreationPanel;

    public AdvancedViewpointPanelController ViewpointPanel => _viewpointPanel;
    public AdvancedTransitionPanelController TransitionPanel => _transitionPanel;
    public AnimationPanelController AnimationPanel => _animationPanel;
    public AnimationCreationPanelController AnimationCreationPanel => _animationCreationPanel;

    /// <summary>
    /// Returns the layout mode the panel is currently in
    /// </summary>
    public AdvancedToolsMode CurrentMode => _currentMode;

    /// <summary>
    /// Flips at once in Show and Hide, before any tween ends, so during a hide animation this is
    /// false while the GameObject is still active.
    /// </summary>
    public bool IsOn { get; private set; } = false;

    public RectTransform RectTransform => _rectTransform;

    public AdvancedActionPanelController ActionPanel => _actionPanel;

    public MaterialPropertiesPanelController MaterialPropertiesPanel => _materialPropertiesPanel;

    [SerializeField] private GameObject _upgradePlanBanner;
    [SerializeField] private GameObject _proTag;

    [SerializeField] private TextMeshProUGUI _selectedObjectLabel;
    [SerializeField] private TextMeshProUGUI _currentStepLabel;
    [SerializeField] private TextMeshProUGUI _propertyPanelTitleLabel;
    [SerializeField] private TextMeshProUGUI _currentTransitionLabel;

    [Header("Animation Type Icons")]
    [Tooltip("TMP Sprite Asset sprite names shown before the step range in the animation header label.")]
    [SerializeField] private AnimationTypeIconNames _animationTypeIcons = new AnimationTypeIconNames
    {
      Playthrough = "Grouped",
      Loop = "Grouped",
      Boomerang = "Grouped",
    };

    [System.Serializable]
    private struct AnimationTypeIconNames
    {
      public string Playthrough;
      public string Loop;
      public string Boomerang;
    }

    [SerializeField] private TextMeshProUGUI _currentAnimationLabel;

    /// <summary>
    /// Killed before each new show or hide, so a pending hide's OnComplete cannot deactivate the
    /// panel after a later Show.
    /// </summary>
    Tweener _showHideTweener;
    AdvancedToolsMode _currentMode = AdvancedToolsMode.Object;
    /// <summary>
    /// Stays null until InitStepSelection is called; RefreshStepLabel tolerates null and then shows
    /// the current stage number.
    /// </summary>
    StepSelectionState _stepSelection;

    /// <summary>
    /// Show panel with sliding animation
    /// </summary>
    public bool Show(bool doTransition = true)
    {
      // The panel only opens on desktop and tablet. On other devices this returns false, yet
      // callers such as OnAnyTransitionSelectionChanged still switch the layout mode afterwards.
      if (JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Desktop &&
          JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Tablet)
        return false;

      // Already shown: nothing is re-tweened and false tells the caller no change was made.
      if (IsOn)
        return false;

      _showHideTweener?.Kill();
      IsOn = true;

      // Activation comes before the tween. If the object was inactive, this fires OnEnable, which
      // resets the layout mode and subscribes the handlers.
      gameObject.SetActive(true);

      if (doTransition)
      {
        // An anchored X of 0 is the fully shown position; the hidden position is the rect's own
        // width. The slide takes 0.3 seconds.
        _showHideTweener = _rectTransform.DOAnchorPosX(0f, .3f);
      }
      else
      {
        _rectTransform.anchoredPosition = new Vector2(0f, _rectTransform.anchoredPosition.y);
      }

      // Turns off the workspace toggle for this panel and hides both performance indicator hints
      // while the panel covers that area.
      JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.
        DisplayAdvancedToolsPanelButton.IsOn = false;
      JigSingleton<HintManager>.Instance.Hide("orangePerformanceIndicator", false);
      JigSingleton<HintManager>.Instance.Hide("redPerformanceIndicator", false);

      return true;
    }

    /// <summary>
    /// Hide panel with sliding animation
    /// </summary>
    public bool Hide(bool doTransition = true)
    {
      if (IsOn == false)
        return false;

      IsOn = false;

      _showHideTweener?.Kill();

      if (doTransition)
      {
        // Slides right by the panel's full width and only deactivates the GameObject on
        // completion. A Kill from Show stops the tween without running this callback.
        _showHideTweener = _rectTransform.
          DOAnchorPosX(_rectTransform.rect.width, .3f).
          OnComplete(() => {
            gameObject.SetActive(false);
          });
      }
      else
      {
        _rectTransform.anchoredPosition = new Vector2(_rectTransform.rect.width, _rectTransform.anchoredPosition.y);
        gameObject.SetActive(false);
      }

      return true;
    }

    /// <summary>
    /// Reports how many pixels of the panel are on screen, as width minus anchored X. Example:
    /// width 320 at mid-slide X 120 gives 200; fully shown gives 320; an inactive panel gives 0.
    /// </summary>
    public float GetVisibleWidth()
    {
      if (!gameObject.activeInHierarchy)
        return 0;
      else
        return _rectTransform.rect.width - _rectTransform.anchoredPosition.x;
    }

    /// <summary>
    /// Must be called from outside for step multi-selection to drive the mode. The handlers stay
    /// attached while the panel is hidden, and calling this twice with the same state subscribes
    /// twice.
    /// </summary>
    public void InitStepSelection(StepSelectionState stepSelection)
    {
      _stepSelection = stepSelection;
      _stepSelection.MultiSelectionChanged += OnStepMultiSelectionChangedHandler;
      _stepSelection.SelectionCleared += OnStepMultiSelectionCleared;
    }

    /// <summary>
    /// Any change to the multi-selected step list switches to Steps, or to Object when the
    /// viewpoints feature is off; the index list itself is ignored.
    /// </summary>
    void OnStepMultiSelectionChangedHandler(List<int> _)
    {
      SetLayoutMode(AdvancedToolsMode.Steps);
    }

    /// <summary>
    /// Only relabels the header and leaves the mode unchanged.
    /// </summary>
    void OnStepMultiSelectionCleared()
    {
      if (_currentMode == AdvancedToolsMode.Steps)
        RefreshStepLabel();
    }

    public void SetLayoutMode(AdvancedToolsMode mode)
    {
      // Steps mode is gated by the camera-viewpoints feature flag and falls back to Object.
      if (mode == AdvancedToolsMode.Steps && !Features.IsCameraViewpointsEnabled)
        mode = AdvancedToolsMode.Object;

      _currentMode = mode;
      SetLayoutForSelection();
    }

    void SetLayoutForSelection()
    {
      // True exactly when the selection manager exists and has at least one selected element.
      bool isInSimulation = JigSingleton<SelectionManager>.Instance != null &&
                            JigSingleton<SelectionManager>.Instance.SelectionCount > 0;
      bool isRenderedElementSelected = isInSimulation && JigSingleton<SelectionManager>.Instance.IsTypeSelected<RenderedElement>();
      bool isPropertyPanelAllowed = JigSingleton<AccountManager>.Instance != null &&
                                    JigSingleton<AccountManager>.Instance.IsPropertyPanelAllowed;

      // The labels are refreshed before the panels are toggled; each refresh reads _currentMode,
      // so it must already be set.
      RefreshSelectionLabel();
      RefreshStepLabel();
      RefreshTransitionLabel();
      RefreshAnimationLabel();
      RefreshPropertyPanelTitle();

      // In Object mode the transform panel needs any selection, while the action and material
      // panels need a RenderedElement among the selected types. The upgrade banner needs a
      // selection and a plan that disallows the property panel, but the pro tag ignores the
      // selection.
      _transformPanel.gameObject.SetActive(isInSimulation && _currentMode == AdvancedToolsMode.Object);
      _actionPanel.gameObject.SetActive(isRenderedElementSelected && _currentMode == AdvancedToolsMode.Object);
      _materialPropertiesPanel.gameObject.SetActive(isRenderedElementSelected && _currentMode == AdvancedToolsMode.Object);
      _upgradePlanBanner.SetActive(!isPropertyPanelAllowed && isInSimulation && _currentMode == AdvancedToolsMode.Object);
      _proTag.SetActive(!isPropertyPanelAllowed && _currentMode == AdvancedToolsMode.Object);

      // Steps mode shows the viewpoint and animation panels together. The two animation panel
      // references are optional, hence the null checks.
      _viewpointPanel.gameObject.SetActive(_currentMode == AdvancedToolsMode.Steps);
      _transitionPanel.gameObject.SetActive(_currentMode == AdvancedToolsMode.Transition);

      if (_animationPanel != null)
        _animationPanel.gameObject.SetActive(_currentMode == AdvancedToolsMode.Steps);

      if (_animationCreationPanel != null)
        _animationCreationPanel.gameObject.SetActive(_currentMode == AdvancedToolsMode.Animation);

      _pivotPanel.gameObject.SetActive(_currentMode == AdvancedToolsMode.Pivot);

      // A ScrollRect vertical position of 1 is the top, so every layout change starts scrolled to
      // the top.
      _scrollRect.verticalNormalizedPosition = 1.0f;
    }

    /// <summary>
    /// Overrides the selection label with custom text (e.g. "External experience")
    /// </summary>
    public void SetCustomSelectionLabel(string text)
    {
      // Only an exact empty string hides the label; null counts as non-empty and shows it. The
      // next RefreshSelectionLabel run overwrites this text or hides the label.
      _selectedObjectLabel.text = text;
      _selectedObjectLabel.gameObject.SetActive(text != string.Empty);
    }

    void RefreshSelectionLabel()
    {
      if (JigSingleton<SelectionManager>.Instance == null)
        return;

      var selectedElement = JigSingleton<SelectionManager>.Instance.IsSomethingSelected
        ? JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement()
        : null;

      if (!selectedElement)
      {
        _selectedObjectLabel.gameObject.SetActive(false);
      }
      else
      {
        _selectedObjectLabel.gameObject.SetActive(true);
        // Label priority: more than one selected element gives "Multiple objects selected", then
        // media uploads give "Media", text boxes "Text", and anything else its display name.
        var jigModel = selectedElement.GetJigModel();

        // if multiple objects are selected, show custom label
        if (JigSingleton<SelectionManager>.Instance.SelectionCount > 1)
          _selectedObjectLabel.text = "Multiple objects selected";
        else if (jigModel != null && jigModel.IsEasyImageVideoUpload())
          _selectedObjectLabel.text = "Media";
        else if (jigModel != null && jigModel.IsTextBox())
          _selectedObjectLabel.text = "Text";
        else
          _selectedObjectLabel.text = selectedElement.GetDisplayName();
      }
    }

    void RefreshStepLabel()
    {
      if (_currentStepLabel == null || JigSingleton<StageManager>.Instance == null)
        return;

      if (_currentMode == AdvancedToolsMode.Steps)
      {
        // A step multi-selection wins: indices {1, 3, 4} give "3 steps selected". Otherwise the
        // zero-based stage index is shown one-based, so index 2 gives "Step 3".
        if (_stepSelection != null && _stepSelection.HasMultiSelection)
        {
          _currentStepLabel.text = string.Format("{0} steps selected", _stepSelection.MultiSelectedIndices.Count);
        }
        else
        {
          int currentStep = JigSingleton<StageManager>.Instance.CurrentStageIndex + 1;
          _currentStepLabel.text = string.Format("Step {0}", currentStep);
        }
        _currentStepLabel.gameObject.SetActive(true);
      }
      else
      {
        _currentStepLabel.gameObject.SetActive(false);
      }
    }

    void RefreshTransitionLabel()
    {
      if (_currentTransitionLabel == null)
        return;

      // The label is only shown in Transition mode with a transition panel, its selection and a
      // stage manager present.
      if (_currentMode != AdvancedToolsMode.Transition || _transitionPanel == null ||
          _transitionPanel.Selection == null || JigSingleton<StageManager>.Instance == null)
      {
        _currentTransitionLabel.gameObject.SetActive(false);
        return;
      }

      var selection = _transitionPanel.Selection;
      // A multi-selection of exactly one index falls through and is labelled from SelectedIndex
      // like a single selection.
      if (selection.IsMultiSelecting && selection.MultiSelectedIndices.Count > 1)
      {
        _currentTransitionLabel.text = string.Format("{0} selected", selection.MultiSelectedIndices.Count);
        _currentTransitionLabel.gameObject.SetActive(true);
        return;
      }

      int selectedIndex = selection.SelectedIndex;
      // -2 marks the wrap-around transition from the last step back to the first, so 5 stages give
      // "From step 5 to 1". An index i of 0 or more is the transition after step i+1, so 2 gives
      // "From step 3 to 4". Any other negative, such as -1, which OnDisable treats as no
      // selection, hides the label.
      if (selectedIndex == -2)
      {
        // Last-to-first transition
        int lastStep = JigSingleton<StageManager>.Instance.StageCount;
        _currentTransitionLabel.text = string.Format("From step {0} to 1", lastStep);
        _currentTransitionLabel.gameObject.SetActive(true);
      }
      else if (selectedIndex >= 0)
      {
        int fromStep = selectedIndex + 1;
        int toStep = fromStep + 1;
        _currentTransitionLabel.text = string.Format("From step {0} to {1}", fromStep, toStep);
        _currentTransitionLabel.gameObject.SetActive(true);
      }
      else
      {
        _currentTransitionLabel.gameObject.SetActive(false);
      }
    }

    void RefreshAnimationLabel()
    {
      if (_currentAnimationLabel == null)
        return;

      if (_currentMode != AdvancedToolsMode.Animation)
      {
        _currentAnimationLabel.gameObject.SetActive(false);
        return;
      }

      // The group is null when the creation panel is missing, its selection is null or no group is
      // selected; each case hides the label.
      var group = _animationCreationPanel != null ? _animationCreationPanel.Selection?.SelectedGroup : null;
      if (group == null)
      {
        _currentAnimationLabel.gameObject.SetActive(false);
        return;
      }

      string icon = GetAnimationIconTag(group.DisplayType);
      // Start and end indices are zero-based. StartStepIndex 0 and EndStepIndex 3 give "Steps 1 to
      // 4", after the optional sprite tag.
      _currentAnimationLabel.text = $"{icon}Steps {group.StartStepIndex + 1} to {group.EndStepIndex + 1}";
      _currentAnimationLabel.gameObject.SetActive(true);
    }

    string GetAnimationIconTag(string displayType)
    {
      var spriteName = AnimationGroupColorResolver.DisplayTypeToSpriteName(
        displayType, _animationTypeIcons.Playthrough, _animationTypeIcons.Loop, _animationTypeIcons.Boomerang);
      if (string.IsNullOrEmpty(spriteName))
        return string.Empty;

      // Builds a TextMesh Pro inline sprite tag; tint=1 colours the sprite with the label's text
      // colour, and the trailing space separates it from the step text.
      return $"<sprite name=\"{spriteName}\" tint=1> ";
    }

    void RefreshPropertyPanelTitle()
    {
      // Returns without a selection manager and keeps the previous title. Pivot and Object both
      // fall to the default "Object properties".
      if (JigSingleton<SelectionManager>.Instance == null)
        return;

      switch (_currentMode)
      {
        case AdvancedToolsMode.Steps:
          _propertyPanelTitleLabel.text = "Step properties";
          break;
        case AdvancedToolsMode.Transition:
          _propertyPanelTitleLabel.text = "Transition";
          break;
        case AdvancedToolsMode.Animation:
          _propertyPanelTitleLabel.text = "Animation";
          break;
        default:
          _propertyPanelTitleLabel.text = "Object properties";
          break;
      }
    }

    public void OnUpgradePlanButtonClicked()
    {
      JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "");
    }

    public void OnChangePivotButtonClicked()
    {
      SetLayoutMode(AdvancedToolsMode.Pivot);
    }

    public void OnCloseButtonClicked()
    {
      // The workspace flag, the analytics log and the hint are updated even when Hide returns
      // false because the panel was already hidden.
      Hide(true);
      JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.AdvancedToolsEnabled = false;
      JigAnalytics.LogPropertyPanelHidden();
      JigSingleton<HintManager>.Instance.Hide("actionHelp", false);
    }


    /// <summary>
    /// The initial mode is Object when something is selected and Steps otherwise. Subscribing both
    /// now and on each sub-panel's Initialized event covers panels whose Selection is still null
    /// here. The subscribe methods remove before adding, so repeated calls never register a handler
    /// twice.
    /// </summary>
    void OnEnable()
    {
      bool isInSimulation = JigSingleton<SelectionManager>.Instance != null &&
                            JigSingleton<SelectionManager>.Instance.SelectionCount > 0;
      SetLayoutMode(isInSimulation ? AdvancedToolsMode.Object : AdvancedToolsMode.Steps);
      
      EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
      EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
      EventManager.StartListening(Events.StageChanged, OnStageChanged);

      SubscribeToTransitionSelection();
      if (_transitionPanel != null)
      {
        _transitionPanel.Initialized += SubscribeToTransitionSelection;
      }

      SubscribeToAnimationSelection();
      if (_animationCreationPanel != null)
      {
        _animationCreationPanel.Initialized += SubscribeToAnimationSelection;
      }
      if (_animationPanel != null)
      {
        _animationPanel.Initialized += SubscribeToAnimationSelection;
      }
    }

    /// <summary>
    /// Handlers are removed before the selections are cleared, so the clears cannot reach this
    /// panel's cleared handlers and switch it to Steps while closing. The mode then resets to
    /// Object, and base.OnDisable runs last.
    /// </summary>
    protected override void OnDisable()
    {
      EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
      EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
      EventManager.StopListening(Events.StageChanged, OnStageChanged);
      UnsubscribeFromTransitionSelection();
      if (_transitionPanel != null)
      {
        _transitionPanel.Initialized -= SubscribeToTransitionSelection;
      }

      // Clear transition selection when panel closes
      if (_transitionPanel != null && _transitionPanel.Selection != null)
      {
        // Clears only when something is selected: a single index other than -1 or an active
        // multi-selection.
        if (_transitionPanel.Selection.SelectedIndex != -1
            || _transitionPanel.Selection.IsMultiSelecting)
        {
          _transitionPanel.Selection.Clear();
        }
      }

      UnsubscribeFromAnimationSelection();
      if (_animationCreationPanel != null)
      {
        _animationCreationPanel.Initialized -= SubscribeToAnimationSelection;
      }
      if (_animationPanel != null)
      {
        _animationPanel.Initialized -= SubscribeToAnimationSelection;
      }

      if (_animationCreationPanel != null)
      {
        if (_animationCreationPanel.Selection?.SelectedGroup != null)
        {
          _animationCreationPanel.Selection.Clear();
        }
      }

      SetLayoutMode(AdvancedToolsMode.Object);

      base.OnDisable();
    }

    /// <summary>
    /// The step-selection handlers live for the component's lifetime, so they are removed only
    /// here.
    /// </summary>
    void OnDestroy()
    {
      if (_stepSelection != null)
      {
        _stepSelection.MultiSelectionChanged -= OnStepMultiSelectionChangedHandler;
        _stepSelection.SelectionCleared -= OnStepMultiSelectionCleared;
      }
    }

    /// <summary>
    /// Removing before adding makes this safe to call repeatedly, since removing an unattached C#
    /// event handler does nothing.
    /// </summary>
    void SubscribeToTransitionSelection()
    {
      if (_transitionPanel == null || _transitionPanel.Selection == null)
        return;

      _transitionPanel.Selection.SelectionChanged -= OnTransitionSelectionChanged;
      _transitionPanel.Selection.MultiSelectionChanged -= OnTransitionMultiSelectionChanged;
      _transitionPanel.Selection.SelectionCleared -= OnTransitionSelectionCleared;
      _transitionPanel.Selection.SelectionChanged += OnTransitionSelectionChanged;
      _transitionPanel.Selection.MultiSelectionChanged += OnTransitionMultiSelectionChanged;
      _transitionPanel.Selection.SelectionCleared += OnTransitionSelectionCleared;
    }

    void UnsubscribeFromTransitionSelection()
    {
      if (_transitionPanel == null || _transitionPanel.Selection == null)
        return;

      _transitionPanel.Selection.SelectionChanged -= OnTransitionSelectionChanged;
      _transitionPanel.Selection.MultiSelectionChanged -= OnTransitionMultiSelectionChanged;
      _transitionPanel.Selection.SelectionCleared -= OnTransitionSelectionCleared;
    }

    /// <summary>
    /// The index is ignored; single and multi changes are handled the same way.
    /// </summary>
    private void OnTransitionSelectionChanged(int index)
    {
      OnAnyTransitionSelectionChanged();
    }

    void OnTransitionMultiSelectionChanged(List<int> indices)
    {
      OnAnyTransitionSelectionChanged();
    }

    /// <summary>
    /// Clears any animation-group selection with its handlers detached, so
    /// OnAnimationGroupSelectionCleared cannot switch the mode to Steps, then reattaches them.
    /// </summary>
    void OnAnyTransitionSelectionChanged()
    {
      UnsubscribeFromAnimationSelection();
      if (_animationCreationPanel != null)
      {
        _animationCreationPanel.Selection?.Clear();
      }
      SubscribeToAnimationSelection();
      // Show comes before SetLayoutMode because activating the panel runs OnEnable, which picks
      // Object or Steps; setting Transition afterwards makes it win.
      Show();
      SetLayoutMode(AdvancedToolsMode.Transition);
    }

    /// <summary>
    /// If an animation group is still selected, the layout is left to it. Otherwise the panel
    /// returns to Steps and the stage ribbon reselects the current stage.
    /// </summary>
    void OnTransitionSelectionCleared()
    {
      if (_animationCreationPanel != null)
      {
        bool hasAnimationSelection = _animationCreationPanel.Selection?.HasSelection ?? false;
        if (hasAnimationSelection)
          return;
      }
      SetLayoutMode(AdvancedToolsMode.Steps);
      var stageRibbon = JigSingleton<UIController>.Instance != null
        ? JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController
        : null;
      if (stageRibbon != null)
        stageRibbon.SelectStage(JigSingleton<StageManager>.Instance.CurrentStageIndex);
    }

    void SubscribeToAnimationSelection()
    {
      if (_animationCreationPanel == null || _animationCreationPanel.Selection == null)
        return;

      _animationCreationPanel.Selection.SelectionChanged -= OnAnimationGroupSelected;
      _animationCreationPanel.Selection.SelectionCleared -= OnAnimationGroupSelectionCleared;
      _animationCreationPanel.Selection.SelectionChanged += OnAnimationGroupSelected;
      _animationCreationPanel.Selection.SelectionCleared += OnAnimationGroupSelectionCleared;

      // The label also refreshes on lifecycle data changes, so edits to a selected group's step
      // range or type show without reselecting it.
      if (_animationCreationPanel.Lifecycle != null)
      {
        _animationCreationPanel.Lifecycle.DataChanged -= RefreshAnimationLabel;
        _animationCreationPanel.Lifecycle.DataChanged += RefreshAnimationLabel;
      }
    }

    void UnsubscribeFromAnimationSelection()
    {
      if (_animationCreationPanel == null || _animationCreationPanel.Selection == null)
        return;

      _animationCreationPanel.Selection.SelectionChanged -= OnAnimationGroupSelected;
      _animationCreationPanel.Selection.SelectionCleared -= OnAnimationGroupSelectionCleared;

      if (_animationCreationPanel.Lifecycle != null)
      {
        _animationCreationPanel.Lifecycle.DataChanged -= RefreshAnimationLabel;
      }
    }

    /// <summary>
    /// Mirrors OnAnyTransitionSelectionChanged: it clears the transition selection with its
    /// handlers detached, then shows the panel before forcing Animation mode. The group argument is
    /// not used; RefreshAnimationLabel reads the selection again.
    /// </summary>
    void OnAnimationGroupSelected(Core.Data.AnimationGroup group)
    {
      // Clear transition selection when animation selection is made
      UnsubscribeFromTransitionSelection();
      if (_transitionPanel != null)
        _transitionPanel.Selection?.Clear();
      SubscribeToTransitionSelection();
      Show();
      SetLayoutMode(AdvancedToolsMode.Animation);
    }

    void OnAnimationGroupSelectionCleared()
    {
      // Check if a transition is still selected; if so, keep it open for the transition
      if (_transitionPanel != null)
      {
        // A transition still selected keeps the panel on its transition layout instead of falling
        // back to Steps.
        bool hasTransitionSelection = _transitionPanel.Selection?.HasSelection ?? false;
        if (hasTransitionSelection)
          return;
      }

      // Before reselecting the current stage in the ribbon, the step animation panel is refreshed
      // for the current step.
      SetLayoutMode(AdvancedToolsMode.Steps);
      if (_animationPanel != null)
      {
        _animationPanel.RefreshForCurrentStep();
      }

      var stageRibbon = JigSingleton<UIController>.Instance != null
        ? JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController
        : null;
      if (stageRibbon != null && JigSingleton<StageManager>.Instance != null)
        stageRibbon.SelectStage(JigSingleton<StageManager>.Instance.CurrentStageIndex);
    }

    /// <summary>
    /// A new element selection always means Object mode. With nothing selected, the Pivot,
    /// Transition and Animation modes are kept and only their layout is refreshed; every other mode
    /// falls back to Steps.
    /// </summary>
    void OnSelectionChanged(object arg0, object arg1)
    {
      bool isInSimulation = JigSingleton<SelectionManager>.Instance != null &&
                            JigSingleton<SelectionManager>.Instance.SelectionCount > 0;
      
      if (isInSimulation)
      {
        // Object selected: switch to Object mode
        SetLayoutMode(AdvancedToolsMode.Object);
      }
      else if (_currentMode == AdvancedToolsMode.Pivot)
      {
        SetLayoutForSelection();
      }
      else if (_currentMode == AdvancedToolsMode.Transition || _currentMode == AdvancedToolsMode.Animation)
      {
        SetLayoutForSelection();
      }
      else
      {
        // No selection: switch to Steps mode
        SetLayoutMode(AdvancedToolsMode.Steps);
      }
    }

    /// <summary>
    /// The mode is unchanged; only the stage-dependent labels and panels are updated for the new
    /// current stage.
    /// </summary>
    void OnStageChanged(object arg0, object arg1)
    {
      RefreshStepLabel();
      RefreshTransitionLabel();
      RefreshAnimationLabel();
      _viewpointPanel.RefreshUI(JigSingleton<StageManager>.Instance.CurrentStage);
      if (_animationPanel != null)
      {
        _animationPanel.RefreshForCurrentStep();
      }
    }
  }
}
