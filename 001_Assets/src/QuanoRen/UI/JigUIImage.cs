using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // An image that takes the style's image (the tenant's logo) or its colour when a JigUIStyle is applied.
    public class JigUIImage : Image, IStylableUI
    {
        [SerializeField] private bool _ignoreStyle;
        [SerializeField] private bool _useStyleImage;
        [SerializeField] private StyleImage _styleImage;
        [SerializeField] private bool _useStyleColor;
        [SerializeField] private StyleColor _stylisedColor;

        public void ApplyTheme(JigUIStyle theme)
        {
            if (_ignoreStyle || theme == null) return;
            if (_useStyleImage && theme.Images != null && theme.Images.TryGetValue(_styleImage, out var styleSprite)) sprite = styleSprite;
            if (_useStyleColor) color = theme.GetColor(_stylisedColor).DuplicateWithAlpha(color.a);
        }
    }
}
