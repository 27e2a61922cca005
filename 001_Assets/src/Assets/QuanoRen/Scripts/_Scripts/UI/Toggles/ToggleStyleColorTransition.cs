/*
 * Adds theme support to ToggleColorTransition. For each of On, Off and Disabled whose flag is set,
 * ApplyTheme replaces the plain color with the theme's color for the chosen StyleColor, then
 * repaints the current state at once.
 */
using UnityEngine;

namespace QuanoRen.UI
{
    public class ToggleStyleColorTransition : ToggleColorTransition, IStylableUI
    {
        [SerializeField]
        private bool _useStylableOnColor;
        [SerializeField]
        private bool _useStylableOffColor;
        [SerializeField]
        private bool _useStylableDisabledColor;
        [SerializeField]
        private StyleColor _stylableOnColor;
        [SerializeField]
        private StyleColor _stylableOffColor;
        [SerializeField]
        private StyleColor _stylableDisabledColor;

        /// <summary>
        /// Stores the style key only; the plain colors change on the next ApplyTheme call.
        /// </summary>
        public void SetColorForState(StyleColor color, State state){
            switch(state){
                case State.On: _stylableOnColor = color;
                    break;
                case State.Off: _stylableOffColor = color;
                    break;
                case State.Disabled: _stylableDisabledColor = color;
                    break;
                default: break;
            }
        }

        public void ApplyTheme(JigUIStyle theme){
            // The alpha passed along is the existing color's, so an On color with alpha 0.5 keeps
            // 0.5 under each theme. Because the result is written back, later themes take their
            // alpha from the last themed color.
            _onColor = _useStylableOnColor ? theme.GetColor(_stylableOnColor).DuplicateWithAlpha(_onColor.a) : _onColor;
            _offColor = _useStylableOffColor ? theme.GetColor(_stylableOffColor).DuplicateWithAlpha(_offColor.a) : _offColor;
            _disabledColor = _useStylableDisabledColor ? theme.GetColor(_stylableDisabledColor).DuplicateWithAlpha(_disabledColor.a) : _disabledColor;
            DoStateTransition(_currentSelectionState, true);
        }
    }
}
