using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The navigation bar's icon of the camera's current view (front, top, ...).</summary>
    public class CameraOrientationIconController : MonoBehaviour
    {
        [SerializeField] private SVGImporter.SVGImage _icon;
        [SerializeField] private SVGImporter.SVGAsset[] _viewIcons = new SVGImporter.SVGAsset[0];

        public int CurrentViewIndex { get; private set; }

        public void SetIcon(System.Enum view)
        {
            CurrentViewIndex = System.Convert.ToInt32(view);
            if (CurrentViewIndex >= 0 && CurrentViewIndex < _viewIcons.Length)
            {
                _icon.vectorGraphics = _viewIcons[CurrentViewIndex];
            }
        }
    }
}
