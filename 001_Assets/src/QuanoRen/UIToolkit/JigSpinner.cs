using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>A loading spinner: shown and turning while started, stopped (and hidden if asked) after.</summary>
    [UxmlElement]
    public partial class JigSpinner : VisualElement
    {
        private const string USS_BASE = "jig-spinner";
        private const string USS_SPINNING = "jig-spinner--spinning";

        public bool IsSpinning { get; private set; }

        public JigSpinner()
        {
            AddToClassList(USS_BASE);
            pickingMode = PickingMode.Ignore;
        }

        public void Start()
        {
            IsSpinning = true;
            AddToClassList(USS_SPINNING);
            style.display = DisplayStyle.Flex;
        }

        public void Stop(bool hide)
        {
            IsSpinning = false;
            RemoveFromClassList(USS_SPINNING);
            if (hide)
            {
                style.display = DisplayStyle.None;
            }
        }
    }
}
