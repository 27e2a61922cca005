using UnityEngine;

namespace QuanoRen.UIToolkit
{
    /// <summary>The icon set the UI Toolkit panels draw from.</summary>
    [CreateAssetMenu(menuName = "QuanoRen/UI Toolkit Icons")]
    public class UIToolkitIcons : ScriptableObject
    {
        [SerializeField] private PopupIcons _popupIcons;

        public PopupIcons PopupIcons => _popupIcons;
    }
}
