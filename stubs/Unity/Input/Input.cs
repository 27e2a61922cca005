// Stand-in for Unity's legacy Input and the IMGUI Event: the keyboard is the runner's; a key pressed or released
// between frames reads as down or up during the next frame and as held until released. KeyCode keeps Unity's values.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        LeftCommand = 310, RightCommand = 309, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public static partial class Input
    {
        // Each key pressed or released: whether it is held, and the frame it went down or up.
        static readonly System.Collections.Generic.Dictionary<KeyCode, (bool held, int frame)> s_Keys = new();

        public static bool GetKey(KeyCode key) => s_Keys.TryGetValue(key, out var k) && k.held;
        public static bool GetKeyDown(KeyCode key) => s_Keys.TryGetValue(key, out var k) && k.held && k.frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => s_Keys.TryGetValue(key, out var k) && !k.held && k.frame == Time.frameCount;

        internal static void SetKey(KeyCode key, bool down)
        {
            if (key != KeyCode.None && GetKey(key) != down) s_Keys[key] = (down, Time.frameCount + 1);
        }

        // A key down at once, within this frame, while the action runs (a typed text's Enter), then as it was.
        internal static void PressNow(KeyCode key, System.Action whileDown)
        {
            bool had = s_Keys.TryGetValue(key, out var before);
            s_Keys[key] = (true, Time.frameCount);
            try { whileDown(); }
            finally { if (had) s_Keys[key] = before; else s_Keys.Remove(key); }
        }
    }

    public class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }
}
