/*
 * Gives the unsafe margins at the left and right screen edges as fractions of screen width. For
 * example, a safe area spanning 100 to 1900 on a 2000-pixel screen yields 0.05 per side. A zero
 * width yields 0 instead of dividing by zero.
 */
using UnityEngine;
using Screen = UnityEngine.Device.Screen;

namespace QuanoRen.UI
{
    public static class SafeInsets
    {
        public static float Left => Screen.orientation is ScreenOrientation.LandscapeRight ? 0 : InsetLeft;
        public static float Right => Screen.orientation is ScreenOrientation.LandscapeLeft ? 0 : InsetRight;
        private static float InsetLeft => Screen.width is > 0 ? Screen.safeArea.xMin / Screen.width : 0;
        private static float InsetRight => Screen.width is > 0 ? 1f - Screen.safeArea.xMax / Screen.width : 0;
    }
}
