using UnityEngine.UI;

namespace QuanoRen.UI
{
    // The app's plain toggle.
    public class SimpleToggle : Toggle
    {
    }
}
