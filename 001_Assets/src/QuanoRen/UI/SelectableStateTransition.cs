using UnityEngine;

namespace QuanoRen.UI
{
    // A visual of a selectable (colour, sprite, text...) that follows the state its SimpleButton, SimpleInputField or
    // SimpleDropdown is in, the uGUI states and the app's own (loading, success, failure).
    public abstract class SelectableStateTransition : MonoBehaviour
    {
        public enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Selected,
            Disabled,
            Loading,
            Success,
            Failure
        }

        public SelectionState CurrentState { get; private set; } = SelectionState.Normal;

        public void SetState(SelectionState state, bool instant)
        {
            CurrentState = state;
            DoStateTransition(state, instant);
        }

        protected abstract void DoStateTransition(SelectionState state, bool instant);
    }
}
