using UnityEngine;
using UnityEngine.InputSystem;

// Input System pointer positions in UI Toolkit's coordinates.
public static class MouseExtensions
{
    // The mouse position with y measured down from the top of the screen, as UI Toolkit's panels measure it.
    public static Vector2 GetUIToolkitPosition(this Mouse mouse)
    {
        Vector2 position = mouse.position.ReadValue();
        return new Vector2(position.x, Screen.height - position.y);
    }
}
