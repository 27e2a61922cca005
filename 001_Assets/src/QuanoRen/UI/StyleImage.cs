namespace QuanoRen.UI
{
    // The images of a JigUIStyle.
    public enum StyleImage
    {
        LogoUrl
    }
}
