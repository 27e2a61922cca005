/*
 * A Button that never draws Highlighted or Selected on mobile platforms while
 * _ignoreHighlightedOnTouch is on; both are drawn as Normal.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QuanoRen
{
    public class TouchSafeButton : Button
    {
        /// <summary>
        /// Defaults to true. When false, the button draws states exactly like a plain Button.
        /// </summary>
        [SerializeField]
        bool _ignoreHighlightedOnTouch = true;

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            if (_ignoreHighlightedOnTouch && Application.isMobilePlatform)
            {
                if (state == SelectionState.Highlighted || state == SelectionState.Selected) state = SelectionState.Normal;
            }

            base.DoStateTransition(state, instant);
        }
    }
}
