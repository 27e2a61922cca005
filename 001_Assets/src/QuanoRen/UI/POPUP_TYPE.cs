namespace QuanoRen.UI
{
    /// <summary>The kind of a uGUI popup: picks its header icon.</summary>
    public enum POPUP_TYPE
    {
        NONE,
        INFO,
        SUCCESS,
        ERROR
    }
}
