namespace QuanoRen.UI.Utils
{
    // The pointer images CursorUtils sets.
    public enum CursorType
    {
        Default,
        OpenHand,
        ClosedHand,
        Pointer,
        Target,
        HorizontalResize
    }
}
