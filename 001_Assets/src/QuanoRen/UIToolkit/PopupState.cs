namespace QuanoRen.UIToolkit
{
    /// <summary>Where a popup's operation stands: its buttons follow it.</summary>
    public enum PopupState
    {
        Normal,
        Loading,
        Success,
        Failed
    }
}
