using System;

namespace QuanoRen.UIToolkit
{
    /// <summary>How a UI opened by a panel follows that panel (see <see cref="OwnedUI"/>).</summary>
    [Flags]
    public enum OwnedUIRules
    {
        None = 0,
        // Placed beside an element of the owner: dismissed when the owner's content moves or the owner hides.
        Anchored = 1,
        // Dismissed when the owner hides.
        CloseOnHide = 2,
        // Covers the owner while it is alive.
        CoverOwner = 4
    }
}
