using UnityEngine;

namespace QuanoRen.UI
{
    // The element colour picker; remembers the colour last picked.
    public class ColorPickerController : MonoBehaviour
    {
        public static Color LastPickedColor { get; set; } = Color.white;
    }
}
