// The runner's mouse and keyboard for what the app reads each frame through Input (clicks and drags in the 3D
// view, held keys): `press X Y` moves the pointer to the screen point (pixels from the bottom left) and presses
// the left button, `move X Y` moves it (a drag while pressed), `release [X Y]` lets go; `keydown KEY` and
// `keyup KEY` press and release a key by its KeyCode name. Each reads as down or up during the next frame.
// `press NAME` presses on a uGUI object by name or path (there is no raycast to find it under a point): the pointer
// goes to it and the object gets the event system's pointer down; a move while it is held drags its drag handler
// (begin drag, then drag), and release sends pointer up, the click when nothing was dragged, and end drag. Else it
// presses on a UI Toolkit element (pointer down at its centre; as `click` there, Input is not pressed); a move while
// it is held is X Y from that centre, right and up, the element spanning 100 each way (as a uGUI object does: not
// laid out, its centre sits about 0 0 on the screen and its rect spans 100); release sends pointer up.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static partial class Runner
    {
        static partial void PressObject(GameObject target);
        static partial void DragPressed(Vector2 position);
        static partial void ReleasePressed();
        static partial void PressElement(string target, ref bool handled);
        static partial void DragElement(Vector2 offset, ref bool handled);
        static partial void ReleaseElement();

        static bool PointerOrKey(string command, string rest)
        {
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (command is "keydown" or "keyup")
            {
                if (parts.Length != 1 || !Enum.TryParse(parts[0], true, out KeyCode key)) return false;
                Input.SetKey(key, command == "keydown");
                return true;
            }
            if (command == "press" && parts.Length > 0 && !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                GameObject target = FindObject(rest);
                if (target == null)
                {
                    bool handled = false;
                    PressElement(rest, ref handled);
                    return handled;
                }
                Input.MovePointer(target.transform.position);
                Input.SetMouseButton(0, true);
                PressObject(target);
                return true;
            }
            if (parts.Length == 2)
            {
                if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
                bool dragged = false;
                if (command == "move") DragElement(new Vector2(x, y), ref dragged);
                if (dragged) return true;
                Input.MovePointer(new Vector2(x, y));
            }
            else if (parts.Length != 0 || command != "release") return false;
            if (command != "move") Input.SetMouseButton(0, command == "press");
            if (command == "move") DragPressed(Input.mousePosition);
            else if (command == "release")
            {
                ReleasePressed();
                ReleaseElement();
            }
            return true;
        }
    }
}
