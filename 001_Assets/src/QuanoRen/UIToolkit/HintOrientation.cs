namespace QuanoRen.UIToolkit
{
    /// <summary>Where a hint's pointer sits on its card.</summary>
    public enum HintOrientation
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
