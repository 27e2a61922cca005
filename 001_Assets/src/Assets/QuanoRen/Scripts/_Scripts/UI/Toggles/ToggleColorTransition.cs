/*
 * Colors the Graphic on the same object to match the toggle state it is told about, using a
 * configurable color for On, Off and Disabled. Any other state keeps the Graphic's current color.
 * It also runs in edit mode, and SetColor lets code change a state's color at run time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Graphic))]
    public class ToggleColorTransition : ToggleStateTransition
    {
        [SerializeField]
        protected Color _onColor = Color.white;

        [SerializeField]
        protected Color _offColor = Color.white;

        [SerializeField]
        protected Color _disabledColor = Color.white;

        protected State _currentSelectionState = State.Off;

        private Graphic _graphic;

        public void SetColor(Color color, State state){
            switch(state){
                case State.On: _onColor = color;
                    break;
                case State.Off: _offColor = color;
                    break;
                case State.Disabled: _disabledColor = color;
                    break;
            }

            // Repaints only when the changed state is the one currently shown. For example,
            // changing the Off color while On just stores it for the next transition.
            if (_currentSelectionState == state) DoStateTransition(_currentSelectionState, instant: true);
        }

        public override void DoStateTransition(State state, bool instant){
            if (_graphic == null){
                _graphic = GetComponent<Graphic>();
            }

            _currentSelectionState = state;

            var color = state switch
            {
                State.On => _onColor,
                State.Off => _offColor,
                State.Disabled => _disabledColor,
                _ => _graphic.color
            };

            _graphic.color = color;
        }
    }
}
