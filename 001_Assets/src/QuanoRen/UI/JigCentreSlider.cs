using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // A slider whose fill grows from its centre (a signed value, say a speed either way round).
    public class JigCentreSlider : Slider
    {
        [SerializeField] private RectTransform _centreFill;

        // Sets the value without raising onValueChanged.
        public void Set(float input)
        {
            SetValueWithoutNotify(input);
            UpdateCentreFill();
        }

        public void UpdateCentreFill()
        {
            if (_centreFill == null) return;
            float centre = Mathf.InverseLerp(minValue, maxValue, (minValue + maxValue) * 0.5f);
            float at = normalizedValue;
            _centreFill.anchorMin = new Vector2(Mathf.Min(centre, at), _centreFill.anchorMin.y);
            _centreFill.anchorMax = new Vector2(Mathf.Max(centre, at), _centreFill.anchorMax.y);
        }
    }
}
