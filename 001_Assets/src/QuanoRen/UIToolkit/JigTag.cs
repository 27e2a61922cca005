using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A small pill that labels a feature ("Beta").
    /// </summary>
    [UxmlElement]
    public partial class JigTag : VisualElement
    {
        public enum TagVariant
        {
            Default,
            Beta
        }

        private const string USS_BASE = "jig-tag";
        private const string USS_BETA = "jig-tag--beta";
        private const string USS_LABEL = "jig-tag__label";

        private readonly Label _label;
        private TagVariant _variant;

        public JigTag()
        {
            AddToClassList(USS_BASE);
            pickingMode = PickingMode.Ignore;

            _label = new Label();
            _label.AddToClassList(USS_LABEL);
            Add(_label);
        }

        [UxmlAttribute]
        public TagVariant Variant
        {
            get => _variant;
            set
            {
                _variant = value;
                EnableInClassList(USS_BETA, value == TagVariant.Beta);
                _label.text = value == TagVariant.Beta ? "Beta" : string.Empty;
            }
        }
    }
}
