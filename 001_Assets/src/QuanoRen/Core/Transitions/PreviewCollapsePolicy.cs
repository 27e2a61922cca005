namespace QuanoRen.Core.Transitions
{
    /// <summary>
    /// Whether applying a drag's membership changes dissolves the animation groups left with a single step
    /// (as a drop does) or keeps them (as the live preview during the drag does).
    /// </summary>
    public enum PreviewCollapsePolicy
    {
        CollapseSingleStepGroups,
        KeepSingleStepGroups
    }
}
