using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A vector icon drawn as the element's background and tinted by its USS class.
    /// </summary>
    public class JigIcon : VisualElement
    {
        public JigIcon(string ussClass)
        {
            AddToClassList(ussClass);
            pickingMode = PickingMode.Ignore;
        }

        public VectorImage Image
        {
            get => style.backgroundImage.value.vectorImage;
            set => style.backgroundImage = value == null ? new StyleBackground(StyleKeyword.Null) : new StyleBackground(value);
        }
    }
}
