using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>Converts between a UI Toolkit panel's coordinates and uGUI's screen coordinates.</summary>
    public static class PanelPositioner
    {
        /// <summary>
        /// A panel point (top-left origin, panel units) as a screen point (bottom-left origin, pixels),
        /// for placing uGUI objects beside UI Toolkit elements.
        /// </summary>
        public static Vector3 PanelToScreenPosition(IPanel panel, Vector2 panelPosition)
        {
            float scale = 1f;
            float panelWidth = panel?.visualTree.layout.width ?? float.NaN;
            if (!float.IsNaN(panelWidth) && panelWidth > 0f)
            {
                scale = Screen.width / panelWidth;
            }

            return new Vector3(panelPosition.x * scale, Screen.height - panelPosition.y * scale, 0f);
        }
    }
}
