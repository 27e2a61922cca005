using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // The app's button: its state transitions follow uGUI's states, and SetState puts it in the app's own
    // (loading, success, failure, disabled); only Normal lets it be clicked again.
    public class SimpleButton : Button
    {
        [SerializeField] private SelectableStateTransition[] _transitions = new SelectableStateTransition[0];
        [SerializeField] private TMP_Text _label;

        private SelectableStateTransition.SelectionState? _forcedState;

        // Looks disabled but still takes clicks.
        public bool AppearDisabled
        {
            get => _appearDisabled;
            set
            {
                _appearDisabled = value;
                ApplyTransitions(CurrentState, true);
            }
        }
        private bool _appearDisabled;

        public SelectableStateTransition.SelectionState CurrentState { get; private set; }

        public void SetState(SelectableStateTransition.SelectionState state, bool instant = false)
        {
            _forcedState = state == SelectableStateTransition.SelectionState.Normal ? null : state;
            interactable = state == SelectableStateTransition.SelectionState.Normal
                           || state == SelectableStateTransition.SelectionState.Success
                           || state == SelectableStateTransition.SelectionState.Failure;
            ApplyTransitions(state, instant);
        }

        public void SetText(string text)
        {
            if (_label == null) _label = GetComponentInChildren<TMP_Text>(true);
            if (_label != null) _label.text = text;
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            ApplyTransitions(_forcedState ?? (SelectableStateTransition.SelectionState)(int)state, instant);
        }

        void ApplyTransitions(SelectableStateTransition.SelectionState state, bool instant)
        {
            CurrentState = state;
            var shown = _appearDisabled && state == SelectableStateTransition.SelectionState.Normal ? SelectableStateTransition.SelectionState.Disabled : state;
            foreach (var transition in _transitions)
            {
                if (transition != null) transition.SetState(shown, instant);
            }
        }
    }
}
