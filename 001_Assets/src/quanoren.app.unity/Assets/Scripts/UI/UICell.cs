/*
 * Holds optional references to an SVG image, a sprite image, a raw texture image and a text label,
 * and lets callers fill whichever of them the cell has. Each setter checks its target first, so a
 * cell with only some components assigned ignores calls meant for the others.
 */
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class UICell : MonoBehaviour
    {
        [SerializeField] private SVGImage _svgImage;
        [SerializeField] private Image _image;
        [SerializeField] private RawImage _rawImage;
        [SerializeField] private TextMeshProUGUI _label;

        public SVGImage SVGImage => _svgImage;
        public Image Image => _image;
        public RawImage RawImage => _rawImage;
        public TextMeshProUGUI Label => _label;

        /// <summary>
        /// Each SetImage overload writes to one component only: an SVG asset reaches the SVG image,
        /// never the sprite or raw image.
        /// </summary>
        public void SetImage(SVGAsset svgAsset)
        {
            if (_svgImage == null)
            {
                return;
            }

            _svgImage.vectorGraphics = svgAsset;
        }

        public void SetImage(Sprite sprite)
        {
            if (_image == null)
            {
                return;
            }

            _image.sprite = sprite;
        }

        public void SetImage(Texture texture)
        {
            if (_rawImage == null)
            {
                return;
            }

            _rawImage.texture = texture;
        }

        /// <summary>
        /// Unlike SetImage, tints every assigned image component at once, so all of them get the
        /// same colour.
        /// </summary>
        public void SetImageColor(Color color)
        {
            if (_svgImage != null)
            {
                _svgImage.color = color;
            }

            if (_image != null)
            {
                _image.color = color;
            }

            if (_rawImage != null)
            {
                _rawImage.color = color;
            }
        }

        public void SetText(string text)
        {
            if (_label == null)
            {
                return;
            }

            _label.text = text;
        }
    }
}
