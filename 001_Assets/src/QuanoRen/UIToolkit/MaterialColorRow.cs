using QuanoRen.JigElements;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>A colour material property as a swatch and its hex code; a new hex code recolours the selection.</summary>
    public class MaterialColorRow : MaterialPropertyRow
    {
        private readonly MaterialPropertyControlColor _control;
        private readonly VisualElement _swatch;
        private readonly JigTextField _hex;

        public MaterialColorRow(VisualTreeAsset template, string label, MaterialPropertyControlColor control)
            : base(template, label)
        {
            _control = control;
            _swatch = this.Q<VisualElement>("Swatch");
            _hex = this.Q<JigTextField>("Hex");
            if (_swatch == null || _hex == null)
            {
                Debug.LogError($"{nameof(MaterialColorRow)}: Swatch or Hex not found in UXML");
                return;
            }

            Show(_control.TryGetColor(out Color colour, out _) ? colour : Color.white);
            _hex.OnEditEnded += OnHexEdited;
            OnCleanup(() => _hex.OnEditEnded -= OnHexEdited);
        }

        private void OnHexEdited()
        {
            if (!ColorUtility.TryParseHtmlString("#" + _hex.Value.TrimStart('#'), out Color colour))
            {
                Show(_control.TryGetColor(out Color current, out _) ? current : Color.white);
                return;
            }

            string property = _control.MaterialProperty.Name;
            foreach (RenderedElement element in _control.JigElements)
            {
                if (element == null || element.Renderer == null)
                {
                    continue;
                }

                // The hex code carries no alpha: keep the transparency as it is.
                colour.a = element.Renderer.material.GetColor(property).a;
                element.Renderer.material.SetColor(property, colour);
            }

            Show(colour);
        }

        private void Show(Color colour)
        {
            _swatch.style.backgroundColor = colour;
            _hex.SetValueWithoutNotify(ColorUtility.ToHtmlStringRGB(colour));
        }
    }
}
