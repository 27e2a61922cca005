using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>The USS classes the style sheets switch on for the device and for narrow layouts.</summary>
    public static class ResponsiveClasses
    {
        public const string USS_MOBILE = "jig-root--mobile";
        public const string USS_DESKTOP = "jig-root--desktop";
        public const string USS_COMPACT = "jig-root--compact";

        // Panel widths below this get the compact layout.
        public const float COMPACT_MAX_WIDTH = 1024f;

        public static void ApplyDeviceClass(VisualElement root, bool isMobile)
        {
            root.EnableInClassList(USS_MOBILE, isMobile);
            root.EnableInClassList(USS_DESKTOP, !isMobile);
        }

        public static void UpdateCompactClass(VisualElement root, float width)
        {
            root.EnableInClassList(USS_COMPACT, !float.IsNaN(width) && width < COMPACT_MAX_WIDTH);
        }
    }
}
