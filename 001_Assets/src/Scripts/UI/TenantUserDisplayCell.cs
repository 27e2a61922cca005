/*
 * Fills a UI cell with a display text and a logo built from a text label and a tinted SVG image.
 */
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class TenantUserDisplayCell : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _displayLabel = null;

        [Space]
        [SerializeField] private TextMeshProUGUI _logoLabel = null;
        [SerializeField] private SVGImage _logoImage = null;
        
        public void SetUserDisplay(string displayText, string logoLabel, Color logoColor)
        {
            _displayLabel.text = displayText;
            _logoLabel.text = logoLabel;

            // Only the SVG image takes the color; the logo label keeps its own.
            _logoImage.color = logoColor;
        }
    }
}
