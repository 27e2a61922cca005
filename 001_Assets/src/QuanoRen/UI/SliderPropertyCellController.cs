using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// A material property's slider cell: shows the property's value and writes the slider's value to
    /// every selected element's material.
    /// </summary>
    public class SliderPropertyCellController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _description;
        [SerializeField] private Slider _slider;
        [SerializeField] private TextMeshProUGUI _valueLabel;

        private MaterialPropertyControl _control;

        public MaterialPropertyControl Control => _control;

        private void Awake()
        {
            _slider.onValueChanged.AddListener(OnSliderChanged);
        }

        public void SetDescription(string description)
        {
            _description.text = description;
        }

        public void Init(MaterialPropertyControl control)
        {
            _control = control;
            if (control is MaterialPropertyControlRange range)
            {
                _slider.minValue = range.RangeLimits.x;
                _slider.maxValue = range.RangeLimits.y;
            }

            float value = 0f;
            if (control.GetValue != null)
            {
                value = (float)control.GetValue();
            }
            else
            {
                control.TryGetFloat(out value, out _);
            }

            _slider.SetValueWithoutNotify(value);
            _valueLabel.text = value.ToString("0.##");
        }

        private void OnSliderChanged(float value)
        {
            _valueLabel.text = value.ToString("0.##");
            if (_control == null)
            {
                return;
            }

            foreach (var element in _control.JigElements)
            {
                element.Renderer.material.SetFloat(_control.MaterialProperty.Name, value);
            }
        }
    }
}
