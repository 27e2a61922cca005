namespace QuanoRen.UIToolkit
{
    /// <summary>The stacked layers of the UI Toolkit document, lowest first.</summary>
    public enum UILayer
    {
        Base,
        Panels,
        Menus,
        Popups
    }
}
