using System;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// The small arrow on a card's edge that points at what the card is about.
    /// </summary>
    [UxmlElement]
    public partial class HintPointer : VisualElement
    {
        private const string USS_BASE = "hint-pointer";

        public HintPointer()
        {
            AddToClassList(USS_BASE);
            pickingMode = PickingMode.Ignore;
        }

        public void SetOrientation(HintOrientation orientation)
        {
            foreach (HintOrientation o in Enum.GetValues(typeof(HintOrientation)))
            {
                EnableInClassList(USS_BASE + "--" + o.ToString().ToLowerInvariant(), o == orientation);
            }
        }
    }
}
