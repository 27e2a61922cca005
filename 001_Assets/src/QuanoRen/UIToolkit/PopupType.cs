namespace QuanoRen.UIToolkit
{
    /// <summary>The kind of a popup: picks its header icon and its colour.</summary>
    public enum PopupType
    {
        None,
        Info,
        Success,
        Error
    }
}
