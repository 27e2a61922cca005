using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// The parts of a uGUI popup button (label, icon, background, border) that
    /// <see cref="NewPopupButton"/> dresses: primary buttons are filled with the theme's brand colour,
    /// the others are outlined.
    /// </summary>
    public class PopupButtonRefs : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _label;
        [SerializeField] private SVGImage _icon;
        [SerializeField] private Image _background;
        [SerializeField] private Image _border;

        private PopupButtonStyle _style = PopupButtonStyle.Secondary;

        public PopupButtonStyle Style => _style;

        public void SetButtonLabel(string label)
        {
            _label.text = label;
        }

        public void SetButtonLabelColor(Color colour)
        {
            _label.color = colour;
        }

        public void SetButtonStyle(PopupButtonStyle style)
        {
            _style = style;
        }

        public void SetButtonIcon(SVGAsset icon)
        {
            _icon.vectorGraphics = icon;
            _icon.gameObject.SetActive(icon != null);
        }

        public void SetButtonBorder(bool visible)
        {
            _border.enabled = visible;
        }

        public void ApplyTheme(JigUIStyle theme)
        {
            Color brand = theme.GetColor(StyleColor.Color1);
            if (_style == PopupButtonStyle.Primary)
            {
                // Keeps the alpha the button's state gave it.
                _background.color = new Color(brand.r, brand.g, brand.b, _background.color.a);
            }
            else
            {
                _border.color = brand;
                _label.color = brand;
            }
        }
    }
}
