using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// The design-system uGUI button: a Button the screens find among their children to enable or disable together.
    /// (The UI Toolkit one is QuanoRen.UIToolkit.JigButton.)
    /// </summary>
    public class JigButton : Button
    {
    }
}
