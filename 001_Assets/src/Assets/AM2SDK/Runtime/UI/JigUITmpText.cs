/*
 * Lets a TextMeshPro text be recolored by a style: ApplyTheme writes the theme's color for the
 * serialized slot to the text color, unless the ignore flag is set.
 */
using QuanoRen.Darwin;
using TMPro;
using UnityEngine;
using Vectrosity;

namespace QuanoRen.UI
{
    public class JigUITmpText : TextMeshProUGUI, IStylableUI
    {
        [SerializeField] private bool _ignoreStyle;
        [SerializeField] private StyleColor _stylisedColor;

        public bool IgnoreStyle
        {
            get => _ignoreStyle;
            set => _ignoreStyle = value;
        }

        public StyleColor StylisedColor
        {
            get => _stylisedColor;
            set => _stylisedColor = value;
        }

        public void ApplyTheme(JigUIStyle theme)
        {
            // A set flag keeps the existing color.
            if (_ignoreStyle)
            {
                return;
            }
            color = theme.GetColor(_stylisedColor);
        }
    }
}
