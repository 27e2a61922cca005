using UnityEngine;

// The modifier keys held, on Windows and macOS alike, and whether the mouse moved this frame.
public static class InputsCore
{
    private static Vector3 _lastMousePosition;
    private static int _lastFrame = -1;
    private static bool _moved;

    public static bool Ctrl() => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);

    public static bool Shift() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    public static bool Alt() => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

    public static bool IsMouseMoving()
    {
        if (_lastFrame != Time.frameCount)
        {
            _moved = _lastFrame >= 0 && Input.mousePosition != _lastMousePosition;
            _lastMousePosition = Input.mousePosition;
            _lastFrame = Time.frameCount;
        }
        return _moved;
    }
}
