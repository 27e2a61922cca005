namespace QuanoRen.UI
{
    // The colours of a JigUIStyle: the tenant's primary and secondary brand colours.
    public enum StyleColor
    {
        Color1,
        Color2
    }
}
