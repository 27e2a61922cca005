namespace QuanoRen.UIToolkit
{
    public enum TextFieldState
    {
        Normal,
        Focused,
        Success,
        Error,
        Disabled
    }
}
