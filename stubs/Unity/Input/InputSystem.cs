// Stand-in for the Input System package's devices. No mouse is attached to this host: Mouse.current is null, as
// the package gives it when no mouse is present. A Mouse made by code keeps its position and buttons' states.
namespace UnityEngine.InputSystem
{
    namespace Controls
    {
        public class ButtonControl
        {
            public bool wasPressedThisFrame { get; set; }
        }

        public class Vector2Control
        {
            public Vector2 value { get; set; }
            public Vector2 ReadValue() => value;
        }
    }

    public class Mouse
    {
        public static Mouse current { get; private set; }

        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightButton { get; } = new Controls.ButtonControl();

        public void MakeCurrent() => current = this;
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The Input System's UI event module; events reach the UI through the runner here.
    public class InputSystemUIInputModule : EventSystems.UIBehaviour
    {
    }
}
