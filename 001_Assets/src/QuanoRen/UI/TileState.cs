using System;

namespace QuanoRen.UI
{
    // The marks a step tile shows at once: locked, removable, with its own viewpoint.
    [Flags]
    public enum TileState
    {
        None = 0,
        Lock = 1,
        Remove = 2,
        CustomViewpoint = 4
    }
}
