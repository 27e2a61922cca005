// Stand-in for Unity's legacy Input: the pointer, touches and device orientation. No touch screen or motion sensor
// is attached, so no finger touches. The mouse is the runner's: it rests where the last pointer line put it, a
// button pressed or released between frames reads as down or up during the next frame and as held until released.
namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public enum DeviceOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, FaceUp = 5, FaceDown = 6 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
    }

    public static partial class Input
    {
        static readonly Touch[] s_NoTouches = new Touch[0];

        static readonly int[] s_ButtonDown = { -1, -1, -1 }, s_ButtonUp = { -1, -1, -1 };
        static readonly bool[] s_ButtonHeld = new bool[3];

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool GetMouseButton(int button) => s_ButtonHeld[button];
        public static bool GetMouseButtonDown(int button) => s_ButtonDown[button] == Time.frameCount;
        public static bool GetMouseButtonUp(int button) => s_ButtonUp[button] == Time.frameCount;

        // The runner's pointer: moved, pressed and released between frames.
        internal static void MovePointer(Vector2 position) => mousePosition = position;

        internal static void SetMouseButton(int button, bool down)
        {
            if (s_ButtonHeld[button] == down) return;
            s_ButtonHeld[button] = down;
            (down ? s_ButtonDown : s_ButtonUp)[button] = Time.frameCount + 1;
        }

        internal static void ResetDevices()
        {
            mousePosition = Vector3.zero;
            for (int b = 0; b < 3; b++) { s_ButtonHeld[b] = false; s_ButtonDown[b] = s_ButtonUp[b] = -1; }
            s_Keys.Clear();
        }

        public static int touchCount => 0;
        public static Touch[] touches => s_NoTouches;
        public static Touch GetTouch(int index) => s_NoTouches[index];
        public static DeviceOrientation deviceOrientation => DeviceOrientation.Unknown;
    }

    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    // The pointer's image and hot spot, as last set.
    public static class Cursor
    {
        public static Texture2D currentTexture { get; private set; }
        public static Vector2 currentHotspot { get; private set; }
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            currentTexture = texture;
            currentHotspot = hotspot;
        }
    }

    // The on-screen keyboard of touch devices; none opens here.
    public class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }

        public static bool isSupported => false;
        public Status status { get; internal set; } = Status.Visible;
    }
}
