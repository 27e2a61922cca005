/*
 * Lets an SVG image be recolored by a style: ApplyTheme looks up the serialized color slot in the
 * given theme and writes it to the image color.
 */
using QuanoRen.Darwin;
using SVGImporter;
using UnityEngine;
using UnityEngine.Serialization;

namespace QuanoRen.UI
{
    [ExecuteInEditMode]
    public class JigUISVGImage : SVGImage, IStylableUI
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
            // When ignored, the current color stays untouched across theme changes.
            if (_ignoreStyle)
            {
                return;
            }
            color = theme.GetColor(_stylisedColor);
        }
    }
}
