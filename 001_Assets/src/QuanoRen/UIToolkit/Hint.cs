namespace QuanoRen.UIToolkit
{
    /// <summary>The content of a hint popover.</summary>
    public class Hint
    {
        public string Name;
        public string Title;
        public string Text;
        public string LearnMoreUrl;
        public HintOrientation Orientation;
    }
}
