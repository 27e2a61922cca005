using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.Darwin
{
    // The Darwin design system's styling of a uGUI selectable.
    public static class SelectableExtensions
    {
        // Tints the selectable's pressed and selected states with a style colour (its normal and hover stay).
        public static void ApplyStylableColor(this Selectable selectable, Color color)
        {
            var colors = selectable.colors;
            colors.pressedColor = color;
            colors.selectedColor = color;
            selectable.colors = colors;
        }
    }
}
