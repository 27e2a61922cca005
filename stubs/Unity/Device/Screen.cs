// Stand-in for UnityEngine.Device.Screen: on the player it is the same screen as UnityEngine.Screen.
namespace UnityEngine.Device
{
    public static class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static float dpi => UnityEngine.Screen.dpi;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
        public static ScreenOrientation orientation => UnityEngine.Screen.orientation;
    }
}
