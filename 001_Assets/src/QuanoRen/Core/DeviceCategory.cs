namespace QuanoRen.Core
{
    // The kind of device the app runs on, which picks the layout of its screens.
    // The other names are those the app's screens use for the same kinds.
    public enum DeviceCategory
    {
        None,
        Desktop,
        Ipad,
        Iphone,
        IphoneX,
        Default = None,
        Unknown = None,
        Null = None,
        Tablet = Ipad,
        Phone = Ipad,
        Mobile = Iphone,
        Handheld = Ipad,
        UltraWideMobile = IphoneX
    }
}
