using QuanoRen.JigElements;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A float or range material property as a slider. A transparency row drives the colour's alpha
    /// (transparency = 1 - alpha) instead of a float of its own.
    /// </summary>
    public class MaterialSliderRow : MaterialPropertyRow
    {
        private readonly MaterialPropertyControl _control;
        private readonly bool _isTransparency;
        private readonly JigSlider _slider;

        public MaterialSliderRow(VisualTreeAsset template, string label, MaterialPropertyControlFloat control,
            bool isTransparency) : this(template, label, control, 0f, 1f, isTransparency)
        {
        }

        public MaterialSliderRow(VisualTreeAsset template, string label, MaterialPropertyControlRange control)
            : this(template, label, control, control.RangeLimits.x, control.RangeLimits.y, false)
        {
        }

        private MaterialSliderRow(VisualTreeAsset template, string label, MaterialPropertyControl control,
            float low, float high, bool isTransparency) : base(template, label)
        {
            _control = control;
            _isTransparency = isTransparency;
            _slider = this.Q<JigSlider>("Slider");
            if (_slider == null)
            {
                Debug.LogError($"{nameof(MaterialSliderRow)}: Slider not found in UXML");
                return;
            }

            _slider.lowValue = low;
            _slider.highValue = high;
            _slider.SetValueWithoutNotify(ReadValue());

            EventCallback<ChangeEvent<float>> onChanged = evt => WriteValue(evt.newValue);
            _slider.RegisterValueChangedCallback(onChanged);
            OnCleanup(() => _slider.UnregisterValueChangedCallback(onChanged));
        }

        private float ReadValue()
        {
            if (_isTransparency)
            {
                return _control.TryGetColor(out Color colour, out _) ? 1f - colour.a : 0f;
            }

            if (_control.GetValue != null)
            {
                return System.Convert.ToSingle(_control.GetValue());
            }

            return _control.TryGetFloat(out float value, out _) ? value : 0f;
        }

        private void WriteValue(float value)
        {
            string property = _control.MaterialProperty.Name;
            foreach (RenderedElement element in _control.JigElements)
            {
                if (element == null || element.Renderer == null)
                {
                    continue;
                }

                Material material = element.Renderer.material;
                if (_isTransparency)
                {
                    Color colour = material.GetColor(property);
                    colour.a = 1f - value;
                    material.SetColor(property, colour);
                }
                else
                {
                    material.SetFloat(property, value);
                }
            }
        }
    }
}
