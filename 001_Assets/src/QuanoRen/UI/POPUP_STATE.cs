namespace QuanoRen.UI
{
    /// <summary>Where a uGUI popup's operation stands: its buttons follow it.</summary>
    public enum POPUP_STATE
    {
        Normal,
        Loading,
        Success,
        Failed
    }
}
