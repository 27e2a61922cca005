using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A labelled on/off switch; a click anywhere but on its info button flips it.
    /// </summary>
    [UxmlElement]
    public partial class JigSwitch : VisualElement, INotifyValueChanged<bool>
    {
        private const string USS_BASE = "jig-switch";
        private const string USS_CHECKED = "jig-switch--checked";
        private const string USS_LABEL = "jig-switch__label";
        private const string USS_INFO = "jig-switch__info";
        private const string USS_TRACK = "jig-switch__track";
        private const string USS_KNOB = "jig-switch__knob";

        private readonly Label _label;
        private readonly JigIconButton _info;
        private bool _value;
        private bool _showInfoOnLabel;

        public JigSwitch()
        {
            AddToClassList(USS_BASE);
            focusable = true;

            _label = new Label();
            _label.AddToClassList(USS_LABEL);
            Add(_label);

            _info = new JigIconButton();
            _info.AddToClassList(USS_INFO);
            _info.style.display = DisplayStyle.None;
            Add(_info);

            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList(USS_TRACK);
            var knob = new VisualElement { pickingMode = PickingMode.Ignore };
            knob.AddToClassList(USS_KNOB);
            track.Add(knob);
            Add(track);

            RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.target is VisualElement target && _info.Contains(target))
                {
                    return;
                }

                value = !value;
            });
        }

        [UxmlAttribute]
        public string label
        {
            get => _label.text;
            set => _label.text = value;
        }

        [UxmlAttribute]
        public bool ShowInfoOnLabel
        {
            get => _showInfoOnLabel;
            set
            {
                _showInfoOnLabel = value;
                _info.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        [UxmlAttribute]
        public bool value
        {
            get => _value;
            set
            {
                if (_value == value)
                {
                    return;
                }

                bool previous = _value;
                SetValueWithoutNotify(value);
                using (ChangeEvent<bool> evt = ChangeEvent<bool>.GetPooled(previous, value))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            _value = newValue;
            EnableInClassList(USS_CHECKED, newValue);
        }
    }
}
