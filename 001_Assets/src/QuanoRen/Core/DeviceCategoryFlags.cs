using System;

namespace QuanoRen.Core
{
    // A set of device kinds.
    [Flags]
    public enum DeviceCategoryFlags
    {
        None = 0,
        Desktop = 1,
        Ipad = 2,
        Iphone = 4,
        IphoneX = 8
    }
}
