namespace QuanoRen.UI
{
    public enum PopupButtonStyle
    {
        Primary,
        Secondary
    }
}
