using UnityEngine;

namespace QuanoRen.UI
{
    // A visual of a toggle (colour, sprite, scale...) that follows the toggle's state.
    public abstract class ToggleStateTransition : MonoBehaviour
    {
        public enum State
        {
            On,
            Off,
            Disabled,
            Highlighted,
            HOVERED_ON,
            HOVERED_OFF
        }

        public abstract void DoStateTransition(State state, bool instant);
    }
}
