namespace QuanoRen.UI
{
    /// <summary>The section the advanced tools (properties) panel shows.</summary>
    public enum AdvancedToolsMode
    {
        Object,
        Pivot,
        Steps,
        Transition,
        Animation
    }
}
