using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// The design-system text button, primary or secondary.
    /// </summary>
    [UxmlElement]
    public partial class JigButton : Button
    {
        public enum ButtonType
        {
            Primary,
            Secondary,
            Success
        }

        private const string USS_BASE = "jig-button";
        private const string USS_PRIMARY = "jig-button--primary";
        private const string USS_SECONDARY = "jig-button--secondary";
        private const string USS_SUCCESS = "jig-button--success";
        private const string USS_OVERLAY = "jig-button__overlay";
        private const string USS_LABEL = "jig-button__label";

        private readonly Label _label;
        private ButtonType _type;

        public JigButton()
        {
            AddToClassList(USS_BASE);
            AddToClassList(USS_PRIMARY);

            Add(new JigOverlay(USS_OVERLAY));

            _label = new Label { pickingMode = PickingMode.Ignore };
            _label.AddToClassList(USS_LABEL);
            Add(_label);
        }

        [UxmlAttribute]
        public ButtonType Type
        {
            get => _type;
            set
            {
                _type = value;
                EnableInClassList(USS_PRIMARY, value == ButtonType.Primary);
                EnableInClassList(USS_SECONDARY, value == ButtonType.Secondary);
                EnableInClassList(USS_SUCCESS, value == ButtonType.Success);
            }
        }

        [UxmlAttribute]
        public string Label
        {
            get => _label.text;
            set => _label.text = value;
        }
    }
}
