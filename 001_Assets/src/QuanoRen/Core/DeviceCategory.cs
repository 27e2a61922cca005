namespace QuanoRen.Core
{
    // The kind of device the app runs on, which picks the layout of its screens.
    public enum DeviceCategory
    {
        Desktop,
        Ipad,
        Iphone,
        IphoneX
    }
}
