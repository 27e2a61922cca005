namespace QuanoRen.UIToolkit
{
    public enum TextAreaState
    {
        Normal,
        Active,
        Success,
        Error,
        Disabled
    }
}
