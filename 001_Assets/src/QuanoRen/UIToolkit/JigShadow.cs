using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A wrapper that casts a soft drop shadow under its content.
    /// </summary>
    [UxmlElement]
    public partial class JigShadow : VisualElement
    {
        private float _shadowOffsetY;
        private float _shadowCornerRadius;

        [UxmlAttribute]
        public float ShadowOffsetY
        {
            get => _shadowOffsetY;
            set
            {
                _shadowOffsetY = value;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute]
        public float ShadowCornerRadius
        {
            get => _shadowCornerRadius;
            set
            {
                _shadowCornerRadius = value;
                MarkDirtyRepaint();
            }
        }
    }
}
