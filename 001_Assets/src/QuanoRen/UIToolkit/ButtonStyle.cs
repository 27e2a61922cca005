namespace QuanoRen.UIToolkit
{
    public enum ButtonStyle
    {
        Primary,
        Secondary
    }
}
