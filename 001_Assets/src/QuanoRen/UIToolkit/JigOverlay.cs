using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// The hover/press tint layer laid over a control; styled by the class it is given.
    /// </summary>
    public class JigOverlay : VisualElement
    {
        public JigOverlay(string ussClass)
        {
            AddToClassList(ussClass);
            pickingMode = PickingMode.Ignore;
        }
    }
}
