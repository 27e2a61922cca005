using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A horizontal slider between lowValue and highValue; the value is kept in range.
    /// </summary>
    [UxmlElement]
    public partial class JigSlider : VisualElement, INotifyValueChanged<float>
    {
        public enum SliderVariant
        {
            Default,
            Range
        }

        private const string USS_BASE = "jig-slider";
        private const string USS_RANGE = "jig-slider--range";
        private const string USS_TRACK = "jig-slider__track";
        private const string USS_FILL = "jig-slider__fill";

        private readonly VisualElement _fill;
        private SliderVariant _variant;
        private float _value;

        public JigSlider()
        {
            AddToClassList(USS_BASE);
            focusable = true;

            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList(USS_TRACK);
            Add(track);

            _fill = new VisualElement { pickingMode = PickingMode.Ignore };
            _fill.AddToClassList(USS_FILL);
            track.Add(_fill);

            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        [UxmlAttribute]
        public SliderVariant Variant
        {
            get => _variant;
            set
            {
                _variant = value;
                EnableInClassList(USS_RANGE, value == SliderVariant.Range);
            }
        }

        [UxmlAttribute]
        public float lowValue { get; set; }

        [UxmlAttribute]
        public float highValue { get; set; } = 1f;

        [UxmlAttribute]
        public float value
        {
            get => _value;
            set
            {
                float clamped = Clamp(value);
                if (Mathf.Approximately(_value, clamped))
                {
                    return;
                }

                float previous = _value;
                SetValueWithoutNotify(clamped);
                using (ChangeEvent<float> evt = ChangeEvent<float>.GetPooled(previous, _value))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(float newValue)
        {
            _value = Clamp(newValue);
            float range = highValue - lowValue;
            _fill.style.width = Length.Percent(range > 0f ? (_value - lowValue) / range * 100f : 0f);
        }

        // The pointer sets the value where it is along the slider, left to right, while it holds the slider.
        private void OnPointerDown(PointerDownEvent evt)
        {
            this.CapturePointer(evt.pointerId);
            SetFromPointer(evt.localPosition.x);
            evt.StopPropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (this.HasPointerCapture(evt.pointerId))
            {
                SetFromPointer(evt.localPosition.x);
            }
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            this.ReleasePointer(evt.pointerId);
        }

        private void SetFromPointer(float x)
        {
            value = Mathf.Lerp(lowValue, highValue, Mathf.InverseLerp(0f, layout.width, x));
        }

        private float Clamp(float v)
        {
            return Mathf.Clamp(v, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue));
        }
    }
}
