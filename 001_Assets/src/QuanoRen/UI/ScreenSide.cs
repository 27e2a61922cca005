namespace QuanoRen.UI
{
    /// <summary>The side of the screen a page slides in from or out to.</summary>
    public enum ScreenSide
    {
        left,
        right
    }
}
