using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    // The app's text field: its validation logic says whether the text is valid, a failure shows its message in the
    // status text, and its state transitions follow uGUI's states and the app's own (loading, success, failure).
    public class SimpleInputField : TMP_InputField
    {
        public delegate InputValidationResult ValidateInputDelegate();

        [SerializeField] private SelectableStateTransition[] _transitions = new SelectableStateTransition[0];
        [SerializeField] private TMP_Text _statusText;
        [SerializeField] private bool _validateAutomatically;

        public ValidateInputDelegate ValidationLogic;

        // Called when the field is clicked while it cannot be edited.
        public System.Action OnClickedWhenDisabled;

        public bool IsInputValid { get; private set; } = true;

        public SelectableStateTransition.SelectionState CurrentState { get; private set; }

        private SelectableStateTransition.SelectionState? _forcedState;

        protected override void Awake()
        {
            base.Awake();
            onValueChanged.AddListener(_ =>
            {
                if (_validateAutomatically) Validate();
            });
        }

        public void SetValidateAutomatically(bool validate) => _validateAutomatically = validate;

        // Runs the validation logic (valid without any) and shows its outcome.
        public InputValidationResult Validate()
        {
            var result = ValidationLogic != null ? ValidationLogic() : new InputValidationResult { success = true };
            IsInputValid = result.success;
            SetState(result.success ? SelectableStateTransition.SelectionState.Normal : SelectableStateTransition.SelectionState.Failure, false, result.message, _validateAutomatically);
            return result;
        }

        public void SetState(SelectableStateTransition.SelectionState state, bool instant = false, string message = "", bool validateAutomatically = false)
        {
            _validateAutomatically = validateAutomatically;
            if (state == SelectableStateTransition.SelectionState.Normal) IsInputValid = true;
            _forcedState = state == SelectableStateTransition.SelectionState.Normal ? null : state;
            if (_statusText != null)
            {
                _statusText.text = message ?? "";
                _statusText.gameObject.SetActive(!string.IsNullOrEmpty(message));
            }
            ApplyTransitions(state, instant);
        }

        public override void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!IsInteractable())
            {
                OnClickedWhenDisabled?.Invoke();
                return;
            }
            base.OnPointerClick(eventData);
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            ApplyTransitions(_forcedState ?? (SelectableStateTransition.SelectionState)(int)state, instant);
        }

        void ApplyTransitions(SelectableStateTransition.SelectionState state, bool instant)
        {
            CurrentState = state;
            foreach (var transition in _transitions)
            {
                if (transition != null) transition.SetState(state, instant);
            }
        }
    }
}
