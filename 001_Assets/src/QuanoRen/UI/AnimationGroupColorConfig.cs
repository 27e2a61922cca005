using UnityEngine;

namespace QuanoRen.UI
{
    // The colours of the animation-group brackets, pills and preview buttons: outside edit mode they are greyed
    // (lighter under the pointer); in edit mode they are white at an alpha for idle, highlighted and selected.
    public class AnimationGroupColorConfig
    {
        public readonly Color DisabledColor;
        public readonly Color DisabledHighlightedColor;
        public readonly float EditNormalAlpha;
        public readonly float EditHighlightedAlpha;
        public readonly float EditSelectedAlpha;

        public AnimationGroupColorConfig(Color disabledColor, Color disabledHighlightedColor, float editNormalAlpha,
            float editHighlightedAlpha, float editSelectedAlpha)
        {
            DisabledColor = disabledColor;
            DisabledHighlightedColor = disabledHighlightedColor;
            EditNormalAlpha = editNormalAlpha;
            EditHighlightedAlpha = editHighlightedAlpha;
            EditSelectedAlpha = editSelectedAlpha;
        }
    }
}
