using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // A toggle of a row of colour presets: its swatch shows the preset's colour, its place in the row is its Index.
    public class ColorPresetToggle : Toggle
    {
        [SerializeField] private Graphic _swatch;
        [SerializeField] private Graphic _selectedSwatch;

        public int Index { get; set; }

        public RectTransform Rect => (RectTransform)transform;

        public Color Color { get; private set; }

        public void SetColor(Color color, Color selectedColor)
        {
            Color = color;
            if (_swatch != null) _swatch.color = color;
            if (_selectedSwatch != null) _selectedSwatch.color = selectedColor;
        }
    }
}
