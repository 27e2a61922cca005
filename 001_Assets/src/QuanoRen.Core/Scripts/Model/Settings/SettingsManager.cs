/*
 * Singleton that exposes the desktop graphics settings and chooses the startup graphics quality.
 */
using UnityEngine;

namespace QuanoRen.Core {
    public class SettingsManager : JigSingleton<SettingsManager>
    {
        [SerializeField] AppSettings _desktopSettings = null;
        [SerializeField] AppSettings _mobileSettings = null;

        public static GraphicsSettings Graphics => Instance._desktopSettings.Graphics;

        public override void Awake()
	    {
		    base.Awake();
            // An "hdGraphics" preference above zero selects High; a missing or zero preference
            // gives Medium.
            Graphics.SetQuality(PlayerPrefs.GetInt("hdGraphics")>0 ? GraphicsQuality.High : GraphicsQuality.Medium);
		}
    }

    [System.Serializable]
    public class AppSettings
    {
        [SerializeField] GraphicsSettings _graphics = null;
        public GraphicsSettings Graphics => _graphics;
    }
}
