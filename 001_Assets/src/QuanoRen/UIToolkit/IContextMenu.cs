namespace QuanoRen.UIToolkit
{
    /// <summary>An object that offers a right-click context menu.</summary>
    public interface IContextMenu
    {
        ContextOption[] GetOptions();
    }
}
