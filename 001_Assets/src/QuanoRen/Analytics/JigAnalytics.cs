using UnityEngine;

namespace QuanoRen.Analytics
{
    // The app's analytics events.
    public static class JigAnalytics
    {
        public static void LogElementColorSelected(Color color)
        {
            Debug.Log($"Analytics: element_color_selected #{ColorUtility.ToHtmlStringRGB(color)}");
        }
    }
}
