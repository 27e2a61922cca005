using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>The viewer's bar on the main canvas, with its menu button.</summary>
    public class ViewerPanel : MonoBehaviour
    {
        [SerializeField] private Button _menuButton;

        public Button MenuButton => _menuButton;
    }
}
