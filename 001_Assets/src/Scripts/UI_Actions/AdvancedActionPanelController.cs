/*
 * Drives the editor panel that shows, creates, edits and deletes the click action on the selected
 * Jig element for the current stage. InitPanel resets the widgets, applies subscription limits to
 * the type dropdown and reads the selection. ShowTargetAction then works out a PanelState, and
 * assigning CurrentState renders it through SetDisplayState and the per-state helpers. Button
 * clicks move the panel into ACTION_PENDING, where the dropdown value picks the target field
 * shown, and OnAddActionButtonClicked validates input, replaces the element's actions through
 * AppActionManager and pushes a history step. While the component is enabled, selection and stage
 * events re-run InitPanel, which shares _targetJigElement, _targetAction and _currentState with
 * every other method here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using QuanoRen.UIToolkit;
using QuanoRen.Core.Sharing;
using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Analytics;

namespace QuanoRen.UI
{
    public class AdvancedActionPanelController : MonoBehaviour
    {
        /// <summary>
        /// Each value maps to one display layout in SetDisplayState. ACTION_MISMATCH and
        /// ACTION_INHERITED reuse the existing-action view with a flag, and any value without its
        /// own case falls through to the empty view.
        /// </summary>
        public enum PanelState
        {
            ACTION_EXISTS,
            ACTION_INHERITED,
            ACTION_MISMATCH,
            ACTION_PENDING,
            ACTION_EMPTY,
            ACTION_BLOCKED
        }
        
        /// <summary>
        /// GoToStage, GoToUrl and GoToJig double as dropdown option indices 0, 1 and 2, because
        /// _typeDropdown.value is cast to and compared with this enum directly. Reordering them
        /// breaks that mapping.
        /// </summary>
        public enum ActionType
        {
            GoToStage,
            GoToUrl,
            GoToJig,
            None
        }

        [SerializeField] CanvasGroup _canvasGroup;

        [Header("Action header UI")] 
        [SerializeField] GameObject _multiSelectNotification;
        [SerializeField] GameObject _inheritedBanner;
        [SerializeField] Button _createActionButton;
        [SerializeField] Button _deleteActionButton;
        [SerializeField] Button _actionHelpButton;

        [Header("Action creation UI")] 
        [SerializeField] GameObject _actionCreationPanel;
        [SerializeField] SimpleDropdown _typeDropdown;
        [SerializeField] SimpleInputField _stepTargetInputField;
        [SerializeField] GameObject _stepTargetLayout;
        [SerializeField] SimpleInputField _urlTargetInputField;
        [SerializeField] TextMeshProUGUI _urlTargetLabel;
        [SerializeField] GameObject _urlTargetLayout;
        [SerializeField] Switch _applyToAllStepsSwitch;
        [SerializeField] GameObject _applyToAllLayout;
        [SerializeField] SimpleButton _addActionButton;

        [Header("Action already exists UI")]
        [SerializeField] ActionItemController _existingActionPanel;
        [SerializeField] TextMeshProUGUI _existingTypeLabel;
        [SerializeField] TextMeshProUGUI _existingValueLabel;

        /// <summary>
        /// Set by InitPanel from the current selection. It is null when nothing is selected, and
        /// the later steps of InitPanel stop early in that case.
        /// </summary>
        private JigElement _targetJigElement;
        /// <summary>
        /// Holds the first action of the element, or the action shared by all children of an inner
        /// parent. It is null when there is none or the children disagree. SetActionPendingState
        /// reads it to prefill the inputs.
        /// </summary>
        private Actions.JigActionBase _targetAction;

        /// <summary>
        /// SetDisplayState clears this on every state change and sets it only when the panel enters
        /// pending from an existing or inherited action. OnAddActionButtonClicked reads it to pick
        /// the analytics event.
        /// </summary>
        private bool _isEditingAction;
        
        /// <summary>
        /// SetDisplayState runs before _currentState is written, so during rendering the getter
        /// still returns the previous state. The ACTION_PENDING case depends on this to tell an
        /// edit from a new action; swapping the two lines would make it always see ACTION_PENDING.
        /// </summary>
        public PanelState CurrentState
        {
            set
            {
                SetDisplayState(value);
                _currentState = value;
            }

            get => _currentState;
        }

        void Start()
        {
            // Points the help hint at the help button and sets its text, but only when the hint
            // manager has a controller registered under this key.
            var actionHelpHint = JigSingleton<HintManager>.Instance.GetHintController("actionHelp");
            if (actionHelpHint != null)
            {
                actionHelpHint.Hint.Target = _actionHelpButton.gameObject;
                var hintString = "";
                hintString = "Make your Jig more interactive by adding actions.\nALT + Click to preview.";
                actionHelpHint.Hint.Text = hintString;
            }

            // On desktop only, clicking the URL field while it is disabled opens the upgrade
            // popup. SetActionPendingState disables the field when the subscription forbids the
            // chosen type.
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                _urlTargetInputField.OnClickedWhenDisabled = () =>
                {
                    JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
                };
            }

            // Step input is a 1-based step number. Empty or non-numeric text fails with no
            // message, which the success path shows never setting success.
            _stepTargetInputField.ValidationLogic = () =>
            {
                var validationResult = new InputValidationResult();

                if (_stepTargetInputField.text.IsNullOrEmpty())
                    return validationResult;

                var canParse = int.TryParse(_stepTargetInputField.text, out var value);

                if (canParse)
                {
                    // Enforce min/max value
                    value -= 1;
                    // After the 1-based shift, typing 1 gives index 0, which is accepted. With
                    // StageCount 5, typing 5 gives 4 and passes, typing 6 gives 5 and fails, and
                    // typing 0 gives -1 and fails with "Step not found".
                    if (value < 0 || value >= JigSingleton<StageManager>.Instance.StageCount)
                    {
                        validationResult.message = "Step not found";
                        return validationResult;
                    }
                    validationResult.success = true;
                    return validationResult;
                }

                return validationResult;
            };

            _urlTargetInputField.ValidationLogic = () =>
            {
                var urlString = _urlTargetInputField.text;
                
                var validationResult = new InputValidationResult();

                if (urlString.IsNullOrEmpty())
                    return validationResult;

                // The Jig-link prefix rule applies only while the dropdown is on GoToJig, and it
                // runs before the general URL check, so a wrong Jig link gets the more specific
                // message.
                if (_typeDropdown.value == (int) ActionType.GoToJig && !urlString.StartsWith("https://link.builder.example"))
                {
                    validationResult.message = "Invalid Jig link. Must start with https://link.builder.example";
                    return validationResult;
                }

                var validURL = (Uri.TryCreate(urlString, UriKind.Absolute, out var uriResult)
                    || Uri.TryCreate($"https://{urlString}", UriKind.Absolute, out uriResult))
                     && (uriResult.Scheme == Uri.UriSchemeHttps || uriResult.Scheme == Uri.UriSchemeHttp);

                if (!validURL)
                {
                    validationResult.message = "Invalid URL. Must start with https://";
                    return validationResult;
                }

                validationResult.success = true;
                _urlTargetInputField.text = uriResult.AbsoluteUri;

                return validationResult;
            };
        }

        /// <summary>
        /// Resets every widget before reading the selection, so no stale value from an earlier
        /// element stays on screen. SetValueWithoutNotify(-1) clears the type choice without firing
        /// OnTypeDropdownValueChanged.
        /// </summary>
        void InitPanel()
        {
            var account = JigSingleton<AccountManager>.Instance;
            var canApplyGotoStage = account.CurrentTenant.Subscription.AllowJigActions.IsGoToStepAllowed;
            var canApplyGotoUrl = account.CurrentTenant.Subscription.AllowJigActions.IsGoToUrlAllowed;
            var canApplyGotoJig = account.CurrentTenant.Subscription.AllowJigActions.IsGoToJigAllowed;

            // Options 0 to 2 must stay in ActionType order. A type the subscription forbids is
            // both disabled and flagged as pro-only.
            _typeDropdown.JigOptions.Options[0].Disabled = !canApplyGotoStage;
            _typeDropdown.JigOptions.Options[0].ProOnly = !canApplyGotoStage;
            _typeDropdown.JigOptions.Options[1].Disabled = !canApplyGotoUrl;
            _typeDropdown.JigOptions.Options[1].ProOnly = !canApplyGotoUrl;
            _typeDropdown.JigOptions.Options[2].Disabled = !canApplyGotoJig;
            _typeDropdown.JigOptions.Options[2].ProOnly = !canApplyGotoJig;

            _multiSelectNotification.SetActive(false);
            _inheritedBanner.SetActive(false);

            _typeDropdown.SetValueWithoutNotify(-1);
            _typeDropdown.SetState(SelectableStateTransition.SelectionState.Normal, true);
            _stepTargetInputField.SetState(SelectableStateTransition.SelectionState.Normal, true);
            _stepTargetInputField.text = "";
            _urlTargetInputField.SetState(SelectableStateTransition.SelectionState.Normal, true);
            _urlTargetInputField.text = "";

            _applyToAllStepsSwitch.SetIsOn(false, false);

            _targetJigElement = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement();

            // If null, then nothing is selected
            if (_targetJigElement == null)
            {
                CurrentState = PanelState.ACTION_EMPTY;
                return;
            }

            // Runs after the null check, so a multi-selection whose primary element resolves to
            // null shows the empty state rather than the blocked one.
            if (JigSingleton<SelectionManager>.Instance.SelectionCount > 1)
            {
                CurrentState = PanelState.ACTION_BLOCKED;
                return;
            }

            ShowTargetAction();
        }

        /// <summary>
        /// An inner parent has no single action of its own, so its children are compared instead.
        /// Any other element shows only the first action for the current stage, and the returned
        /// flag separates the element's own action from an inherited one.
        /// </summary>
        private void ShowTargetAction()
        {
            // If it's an inner parent, check that all children have the same action
            if (_targetJigElement.IsInnerParent())
            {
                var allActionsIdentical = AllActionsIdentical(_targetJigElement);
                UpdateStateForInnerParent(allActionsIdentical);
                return;
            }

            // If a single object, just extract the action
            var (actionList, isOwnAction) = _targetJigElement.GetActionsForCurrentStage(true);
            if (!actionList.IsNullOrEmpty())
            {
                _targetAction = actionList[0];
                CurrentState = isOwnAction? PanelState.ACTION_EXISTS : PanelState.ACTION_INHERITED;
            }
            else
            {
                _targetAction = null;
                CurrentState = PanelState.ACTION_EMPTY;
            }
        }

        /// <summary>
        /// Compares the current-stage action list of every child with the first child's list, using
        /// SequenceEqual and the default equality of the action objects, and treating two null
        /// lists as equal. With no children it returns (true, null), which the caller turns into
        /// ACTION_EMPTY.
        /// </summary>
        private (bool allSame, List<Actions.JigActionBase> referenceActions) AllActionsIdentical(JigElement targetElement)
        {
            var childElements = targetElement.gameObject.GetComponentsInChildrenOnly<JigElement>();

            if (childElements != null && childElements.Count > 0)
            {
                var referenceActions = childElements[0].GetActionsForCurrentStage(true).Item1;

                return (childElements.All(e =>
                {
                    var actions = e.GetActionsForCurrentStage(true).Item1;
                    return actions == null
                        ? referenceActions == null
                        : referenceActions != null && actions.SequenceEqual(referenceActions);
                }), referenceActions);
            }

            return (true, null);
        }

        /// <summary>
        /// A disagreement among children gives ACTION_MISMATCH with no target action. Otherwise the
        /// first shared action is shown as existing, and an empty or null shared list gives
        /// ACTION_EMPTY.
        /// </summary>
        private void UpdateStateForInnerParent((bool allSame, List<Actions.JigActionBase> referenceActions) allActions)
        {
            if (!allActions.allSame)
            {
                _targetAction = null;
                CurrentState = PanelState.ACTION_MISMATCH;
                return;
            }
            
            if (allActions.referenceActions != null && allActions.referenceActions.Count > 0)
            {
                var action = allActions.referenceActions[0];
                if (action != null)
                {
                    _targetAction = action;
                    CurrentState = PanelState.ACTION_EXISTS;
                    return;
                }
            }
            else
            {
                _targetAction = null;
                CurrentState = PanelState.ACTION_EMPTY;
            }            
        }
        
        /// <summary>
        /// Clears the editing flag and the inherited banner first, so only the branch for the new
        /// state can turn them back on.
        /// </summary>
        private void SetDisplayState(PanelState targetState)
        {
            _isEditingAction = false;
            _inheritedBanner.SetActive(false);

            switch (targetState)
            {
                case PanelState.ACTION_BLOCKED:
                    SetActionBlockedState();
                    break;
                case PanelState.ACTION_EXISTS:
                    SetActionExistsState();
                    break;
                case PanelState.ACTION_MISMATCH:
                    SetActionExistsState(true);
                    break;
                case PanelState.ACTION_INHERITED:
                    SetActionExistsState(false, true);
                    break;
                case PanelState.ACTION_PENDING:
                    // Coming from an existing or inherited action, pending means editing: the
                    // dropdown is preset to the action's type before SetActionPendingState reads
                    // it. Any other previous state counts as adding a new action.
                    if (CurrentState == PanelState.ACTION_EXISTS || CurrentState == PanelState.ACTION_INHERITED)
                    {
                        if (_targetAction != null)
                        {
                            _isEditingAction = true;
                            _typeDropdown.SetValueWithoutNotify(ConvertActionToUIAction(_targetAction));
                            // Stage numbers sent to analytics are 1-based, matching the step
                            // numbers users type.
                            JigAnalytics.LogActionEditedStarted(_targetAction.GetShortType(),
                                "OnClick",
                                JigSingleton<StageManager>.Instance.CurrentStageIndex + 1,
                                _targetJigElement.SimpleName);
                        }
                    }
                    else
                    {
                        JigAnalytics.LogActionAddedStarted(JigSingleton<StageManager>.Instance.CurrentStageIndex + 1,
                            _targetJigElement.SimpleName);
                    }
                    SetActionPendingState();
                    break;
                case PanelState.ACTION_EMPTY:
                default:
                    SetActionEmptyState();
                    break;
            }
        }

        /// <summary>
        /// Inherited actions cannot be deleted from here, so the delete button stays visible but is
        /// not interactable. The mismatch flag is passed to the item panel to render the
        /// conflicting-children case.
        /// </summary>
        void SetActionExistsState(bool mismatch = false, bool inherited = false)
        {
            _deleteActionButton.interactable = !inherited;
            _inheritedBanner.SetActive(inherited);
            _createActionButton.gameObject.SetActive(false);
            _deleteActionButton.gameObject.SetActive(true);
            _actionCreationPanel.SetActive(false);
            _existingActionPanel.Show(_targetAction, this, _targetJigElement, mismatch);
        }

        /// <summary>
        /// Runs both on entering pending and on every dropdown change, so all target layouts are
        /// hidden first and only the one for the current type is shown again.
        /// </summary>
        void SetActionPendingState()
        {
            // Inner parents that are not single object models receive the action on every child,
            // so the button label says so.
            var targetCountInfo = _targetJigElement.IsInnerParent() && !_targetJigElement.IsSingleObjectModel()?
                "Add to all objects" : "Add action";
            _addActionButton.SetText(targetCountInfo);
            _stepTargetInputField.SetState(SelectableStateTransition.SelectionState.Normal, true, "", true);
            // Both fields get the same stored value; only the field whose layout is visible for
            // the current type matters.
            _stepTargetInputField.text = _targetAction == null? "" : _targetAction.Value;
            _urlTargetInputField.SetState(SelectableStateTransition.SelectionState.Normal, true, "", true);
            _urlTargetInputField.text = _targetAction == null? "" : _targetAction.Value;
            _applyToAllStepsSwitch.IsOn = false;
            _typeDropdown.SetState(SelectableStateTransition.SelectionState.Normal);

            _createActionButton.gameObject.SetActive(false);
            _deleteActionButton.gameObject.SetActive(true);
            _stepTargetLayout.SetActive(false);
            _urlTargetLayout.SetActive(false);
            _applyToAllLayout.SetActive(false);

            _actionCreationPanel.SetActive(true);
            _existingActionPanel.Hide();

            // After InitPanel the dropdown value is -1, which matches no case, so only the
            // creation panel with the type dropdown is shown until a type is chosen.
            var action = (ActionType) _typeDropdown.value;

            switch (action)
            {
                case ActionType.GoToStage:
                    _stepTargetLayout.SetActive(true);
                    _urlTargetLayout.SetActive(false);
                    _stepTargetInputField.interactable = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowJigActions.IsGoToStepAllowed;

                    // Multi selection apply to all stage settings
                    _applyToAllLayout.SetActive(true);
                    // The apply-to-all switch follows the same subscription permission as the
                    // target field it sits with.
                    _applyToAllStepsSwitch.Interactable = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowJigActions.IsGoToStepAllowed;
                    break;

                case ActionType.GoToUrl:
                    _stepTargetLayout.SetActive(false);
                    _urlTargetLayout.SetActive(true);
                    _urlTargetInputField.placeholder.GetComponent<TextMeshProUGUI>().text = "Enter URL";
                    _urlTargetLabel.text = "Target URL";
                    _urlTargetInputField.interactable = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowJigActions.IsGoToUrlAllowed;
    
                    // Multi selection apply to all stage settings
                    _applyToAllLayout.SetActive(true);
                    _applyToAllStepsSwitch.Interactable = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowJigActions.IsGoToUrlAllowed;
                    break;

                case ActionType.GoToJig:
                    _stepTargetLayout.SetActive(false);
                    _urlTargetLayout.SetActive(true);
                    _urlTargetInputField.placeholder.GetComponent<TextMeshProUGUI>().text = "Enter Jig link";
                    _urlTargetLabel.text = "Jig link";
                    _urlTargetInputField.interactable = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowJigActions.IsGoToJigAllowed;

                    // Multi selection apply to all stage settings
                    _applyToAllLayout.SetActive(true);
                    _applyToAllStepsSwitch.Interactable = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowJigActions.IsGoToJigAllowed;
                    break;
            }
        }

        void SetActionEmptyState()
        {
            _createActionButton.gameObject.SetActive(true);
            _deleteActionButton.gameObject.SetActive(false);

            _actionCreationPanel.SetActive(false);
            _existingActionPanel.Hide();
        }

        void SetActionBlockedState()
        {
            _createActionButton.gameObject.SetActive(false);
            _deleteActionButton.gameObject.SetActive(false);
            _actionCreationPanel.SetActive(false);
            _existingActionPanel.Hide();
            _multiSelectNotification.SetActive(true);
        }

        /// <summary>
        /// Maps an action's runtime type to its dropdown index. Unknown action types fall back to
        /// the GoToStage index.
        /// </summary>
        int ConvertActionToUIAction(Actions.JigActionBase action)
        {
            switch (action)
            {
                case Actions.GoToStageAction _: return (int) ActionType.GoToStage;
                case Actions.GoToUrlAction _: return (int) ActionType.GoToUrl;
                case Actions.GoToJigAction _: return (int) ActionType.GoToJig;
                default: return (int) ActionType.GoToStage;
            }
        }
        #region ClickHandlers
        /// <summary>
        /// The argument is ignored; SetActionPendingState reads _typeDropdown.value itself.
        /// </summary>
        public void OnTypeDropdownValueChanged(int value)
        {
            SetActionPendingState();
        }

        /// <summary>
        /// InitPanel runs first so that the state it computes becomes the previous state seen by
        /// the pending case, deciding between edit and add.
        /// </summary>
        public void OnCreateActionButtonClicked()
        {
            InitPanel();
            CurrentState = PanelState.ACTION_PENDING;
        }

        /// <summary>
        /// The empty state is shown at once, then ShowTargetAction recomputes from the model, so
        /// the final view reflects whatever the element still reports after removal.
        /// </summary>
        public void OnDeleteActionButtonClicked()
        {
            CurrentState = PanelState.ACTION_EMPTY;
            JigSingleton<AppActionManager>.Instance.RemoveAllActions(_targetJigElement.gameObject, false);
            JigSingleton<HistoryManager>.Instance.PushStateToHistory();
            ShowTargetAction();
        }

        /// <summary>
        /// Returns as soon as any validation fails. Only the target field that matches the chosen
        /// type has to pass.
        /// </summary>
        public async void OnAddActionButtonClicked()
        {
            string error = "";

            // Validate before processing input. If it fails return.
            var typeValidation = _typeDropdown.Validate();
            var stepValidation = _stepTargetInputField.Validate();
            var urlValidation = _urlTargetInputField.Validate();
            if (!typeValidation.success || ((!stepValidation.success && _typeDropdown.value == (int) ActionType.GoToStage) ||
                                            (!urlValidation.success && _typeDropdown.value == (int) ActionType.GoToUrl) ||
                                            (!urlValidation.success && _typeDropdown.value == (int) ActionType.GoToJig)))
                return;

            // Non-Jig types replace existing actions straight away. GoToJig removes them only
            // after the link decodes, so a bad link keeps the current action.
            if (_typeDropdown.value != (int) ActionType.GoToJig)
                JigSingleton<AppActionManager>.Instance.RemoveAllActions(_targetJigElement.gameObject, false);

            if (_typeDropdown.value == (int) ActionType.GoToStage)
            {
                // Parsing already passed validation, so the result is not rechecked. The value is
                // passed as typed, without the shift applied in validation.
                int.TryParse(_stepTargetInputField.text, out var value);
                JigSingleton<AppActionManager>.Instance.AddAction(
                    Actions.GoToStageAction.Create(value, "self", 0f, default, false),
                    _targetJigElement.gameObject,
                    _applyToAllStepsSwitch.IsOn);
            }
            else if (_typeDropdown.value == (int) ActionType.GoToUrl)
            {
                JigSingleton<AppActionManager>.Instance.AddAction(
                    Actions.GoToUrlAction.Create(_urlTargetInputField.text, "self", 0f,
                        default, false),
                    _targetJigElement.gameObject,
                    _applyToAllStepsSwitch.IsOn);
            }
            else if (_typeDropdown.value == (int) ActionType.GoToJig)
            {
                // The button shows a loading state while the link is decoded, and both outcomes
                // restore it below.
                _addActionButton.SetState(SelectableStateTransition.SelectionState.Loading, true);

                var decodeResult = await LinkManager.DecodeBranchLinkAsync(_urlTargetInputField.text, JigSingleton<GameManager>.Instance.AppName);
                // Success needs both no error text and a non-empty Jig ID from the decoder.
                if (string.IsNullOrEmpty(decodeResult.Error) && !string.IsNullOrEmpty(decodeResult.JigID))
                {
                    JigSingleton<AppActionManager>.Instance.RemoveAllActions(_targetJigElement.gameObject, false);
                    JigSingleton<AppActionManager>.Instance.AddAction(
                        Actions.GoToJigAction.Create(decodeResult.JigID, decodeResult.JigName, _urlTargetInputField.text, "self", 0f, default, false),
                        _targetJigElement.gameObject,
                        _applyToAllStepsSwitch.IsOn);
                }
                else
                {
                    // Setting error keeps the panel in pending mode below, with the URL field
                    // marked as failed so the user can correct it.
                    error = "The link you used might be invalid. Please check and try again.";
                    JigSingleton<UIManager>.Instance.ShowPopup("Oops!", error);
                    _urlTargetInputField.SetState(SelectableStateTransition.SelectionState.Failure);
                }

                _addActionButton.SetState(SelectableStateTransition.SelectionState.Normal, true);
            }
            
            if (_isEditingAction)
            {
                JigAnalytics.LogActionEditedSuccessful(_targetAction.GetShortType(),
                    "OnClick",
                    JigSingleton<StageManager>.Instance.CurrentStageIndex + 1,
                    _targetJigElement.SimpleName);
            }

            // Runs only when no decode error occurred. ShowTargetAction refreshes _targetAction
            // from the model before the existing-action view is rendered, and the history entry
            // records the change.
            if (error.IsNullOrEmpty())
            {
                ShowTargetAction();

                CurrentState = PanelState.ACTION_EXISTS;
                JigSingleton<HistoryManager>.Instance.PushStateToHistory();
            }
        }
        #endregion ClickHandlers

        #region Events

        /// <summary>
        /// InitPanel runs before the listeners are added, so the panel is correct on enable even if
        /// no event follows. OnDisable removes the same three handlers.
        /// </summary>
        void OnEnable()
        {
            InitPanel();

            EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }

        void OnDisable()
        {
            EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);

            // The null check covers teardown, when the hint manager may no longer exist.
            if (JigSingleton<HintManager>.Instance != null)
            {
                JigSingleton<HintManager>.Instance.Hide("actionHelp", false);
            }
        }

        /// <summary>
        /// Selected and unselected events share this handler, because either way the whole panel is
        /// rebuilt from the new selection.
        /// </summary>
        void OnSelectionChanged(object arg0, object arg1)
        {
            InitPanel();
            JigSingleton<HintManager>.Instance.Hide("actionHelp", false);
        }

        /// <summary>
        /// Actions are stored per stage, so a stage change rebuilds the panel the same way a
        /// selection change does.
        /// </summary>
        void OnStageChanged(object arg0, object arg1)
        {
            InitPanel();
            JigSingleton<HintManager>.Instance.Hide("actionHelp", false);
        }

        public void OnHelpButtonClicked()
        {
            JigSingleton<HintManager>.Instance.Show("actionHelp", 0f, true);
        }
        #endregion
        /// <summary>
        /// Backing field for CurrentState. Before its first assignment it holds ACTION_EXISTS, the
        /// enum's zero value, which the pending case would read as the previous state.
        /// </summary>
        private PanelState _currentState;
    }
}
