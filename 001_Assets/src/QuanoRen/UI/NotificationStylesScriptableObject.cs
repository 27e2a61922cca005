using System;
using System.Collections.Generic;
using SVGImporter;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The look of a notification banner for each alert type.</summary>
    public class NotificationStylesScriptableObject : ScriptableObject
    {
        public List<NotificationStyle> NotificationStyles = new List<NotificationStyle>();
    }

    [Serializable]
    public class NotificationStyle
    {
        public string AlertType;
        public SVGAsset AlertIcon;
        public Color IconColour = Color.white;
        public Color TextColour = Color.black;
        public Color CloseButtonColour = Color.black;
        public Color BackgroundColour = Color.white;
        public Color BorderColour = Color.white;
        public bool ShowFeatureGateLock;
    }
}
