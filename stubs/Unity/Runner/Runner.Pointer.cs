// The runner's mouse and keyboard for what the app reads each frame through Input (clicks and drags in the 3D
// view, held keys): `press X Y` moves the pointer to the screen point (pixels from the bottom left) and presses
// the left button, `move X Y` moves it (a drag while pressed), `release [X Y]` lets go; `keydown KEY` and
// `keyup KEY` press and release a key by its KeyCode name. Each reads as down or up during the next frame.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static partial class Runner
    {
        static bool PointerOrKey(string command, string rest)
        {
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (command is "keydown" or "keyup")
            {
                if (parts.Length != 1 || !Enum.TryParse(parts[0], true, out KeyCode key)) return false;
                Input.SetKey(key, command == "keydown");
                return true;
            }
            if (parts.Length == 2)
            {
                if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
                Input.MovePointer(new Vector2(x, y));
            }
            else if (parts.Length != 0 || command != "release") return false;
            if (command != "move") Input.SetMouseButton(0, command == "press");
            return true;
        }
    }
}
