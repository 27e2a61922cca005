/*
 * Lets the user attach navigation actions (go to a stage, or go to a URL) to the element currently
 * selected, or remove them. Show captures the selection and fills both input fields from the
 * actions that element already has on the current stage. The button handlers build actions from
 * the field text and pass them to AppActionManager with the all-stages toggle state, then hide the
 * panel. While enabled, the panel listens for stage changes and refreshes the stage field.
 */
using QuanoRen;
using QuanoRen.Actions;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen
{
    public class ActionsPanelController : UI.UIPanel
    {
        #region Properties

        [SerializeField]
        private InputField _targetStage;

        [SerializeField]
        private InputField _targetUrl;

        /// <summary>
        /// Captured in Show and read by every button handler, so the handlers depend on Show having
        /// run first.
        /// </summary>
        private GameObject _selectedElement;

        [SerializeField]
        private Button _okButton;

        [SerializeField]
        private Button _removeButton;

        [SerializeField]
        private Toggle _allStagesToggle;

        #endregion

        #region Public methods
        public void OnOkButtonClicked()
        {
            if (!string.IsNullOrEmpty(_targetStage.text))
            {
                // If parsing fails, result stays 0, so text such as "abc" still produces a stage
                // action with target 0.
                int.TryParse(_targetStage.text, out int result);
                // Create may return null; only non-null actions are registered.
                var action = GoToStageAction.Create(result, "self", 0f, 0f, false);
                if (action != null)
                {
                    AppActionManager.Instance.AddAction(action, _selectedElement, _allStagesToggle.isOn);
                }
            }
            
            // Both fields are checked separately, so one click can add a stage action and a URL
            // action.
            if (!string.IsNullOrEmpty(_targetUrl.text))
            {
                var action = GoToUrlAction.Create(_targetUrl.text, "self", 0f, 0f, false);
                if (action != null)
                {
                    AppActionManager.Instance.AddAction(action, _selectedElement, _allStagesToggle.isOn);
                }
            }

            Hide();
        }

        /// <summary>
        /// Unlike OK, this handler does not skip empty fields: an empty stage field parses to 0 and
        /// goes to Create, and any non-null result is added.
        /// </summary>
        public void OnNextButtonClicked()
        {
            int.TryParse(_targetStage.text, out int result);
            var stageAction = GoToStageAction.Create(result, "self", 0f, 0f, false);
            var urlAction = GoToUrlAction.Create(_targetUrl.text, "self", 0f, 0f, false);

            if (stageAction != null)
            {
                AppActionManager.Instance.AddActionToNext(stageAction, _selectedElement, _allStagesToggle.isOn);
            }

            if (urlAction != null)
            {
                AppActionManager.Instance.AddActionToNext(urlAction, _selectedElement, _allStagesToggle.isOn);
            }

            Hide();
        }

        public void OnPreviousButtonClicked()
        {
            int.TryParse(_targetStage.text, out int result);
            var stageAction = GoToStageAction.Create(result, "self", 0f, 0f, false);
            var urlAction = GoToUrlAction.Create(_targetUrl.text, "self", 0f, 0f, false);

            if (stageAction != null)
            {
                AppActionManager.Instance.AddActionToPrevious(stageAction, _selectedElement, _allStagesToggle.isOn);
            }

            if (urlAction != null)
            {
                AppActionManager.Instance.AddActionToPrevious(urlAction, _selectedElement, _allStagesToggle.isOn);
            }

            Hide();
        }

        public void OnRemoveButtonClicked()
        {
            AppActionManager.Instance.RemoveAllActions(_selectedElement, _allStagesToggle.isOn);
            Hide();
        }

        public void OnRemoveAllUrlActionsButtonClicked()
        {
            // Passes true where the other handlers pass the toggle state.
            AppActionManager.Instance.RemoveActions<GoToUrlAction>(_selectedElement, true);
            Hide();
        }

        public override void Show()
        {
            // The toggle and stage field are reset before the selection check, so they are cleared
            // even when the panel then refuses to open.
            _allStagesToggle.isOn = false;
            _targetStage.text = string.Empty;
            _selectedElement = SelectionManager.Instance.SelectedElement;

            // With no selection, base.Show is skipped and the panel stays hidden.
            if (_selectedElement == null)
            {
                Debug.LogError("You must select an element first to add an action!");
                return;
            }

            UpdateTargetStageLabel();
            UpdateTargetUrlLabel();
            base.Show();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reads the first GoToStageAction on the element for the current stage. A string parameter
        /// is shown as is. An int parameter is shown plus one, so a stored 4 appears as "5". A
        /// parameter of any other type leaves the field's earlier text unchanged.
        /// </summary>
        public void UpdateTargetStageLabel()
        {
            var actions = AppActionManager.Instance.GetActions<GoToStageAction>(_selectedElement, StageManager.Instance.CurrentStage);

            if (actions.Count > 0)
            {
                if (actions.First().Parameters[0] is JigActionParameterString)
                {
                    var label = ((JigActionParameterString)actions.First().Parameters[0]).Value;
                    _targetStage.text = label;
                    return;
                }

                if (actions.First().Parameters[0] is JigActionParameterInt)
                {
                    var label = ((JigActionParameterInt)actions.First().Parameters[0]).Value + 1;
                    _targetStage.text = label.ToString();
                    return;
                }
            }
            else
            {
                _targetStage.text = string.Empty;
            }
        }

        public void UpdateTargetUrlLabel()
        {
            var actions = AppActionManager.Instance.GetActions<GoToUrlAction>(_selectedElement, StageManager.Instance.CurrentStage);

            if (actions.Count > 0)
            {
                // Casts the first parameter directly to the string type, with no type check as in
                // the stage version.
                var url = ((JigActionParameterString)actions.First().Parameters[0]).Value;
                _targetUrl.text = url;
                return;
            }

            _targetUrl.text = string.Empty;
        }

        private void OnStageChanged(object target, object data)
        {
            if (_selectedElement == null)
            {
                return;
            }

            // data is unboxed as an int stage value; negative values skip the refresh. Only the
            // stage field is refreshed, not the URL field.
            if ((int)data < 0)
            {
                return;
            }

            UpdateTargetStageLabel();
        }

        protected override void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable with the same method means stage
            // changes are handled only while the panel is active.
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }

        protected override void OnDisable()
        {
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }
        #endregion
    }
}
