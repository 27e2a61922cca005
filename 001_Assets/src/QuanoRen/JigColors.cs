using UnityEngine;

namespace QuanoRen
{
    /// <summary>The palette's named colours, for code that colours UI directly.</summary>
    public static class JigColors
    {
        // Default tenant theme (no custom branding)
        public static readonly Color DEFAULT_TENANT_PRIMARY = FromHex("304DE4");
        public static readonly Color DEFAULT_TENANT_SECONDARY = FromHex("101B31");

        public static readonly Color DefaultText = FromHex("101B31");

        public static readonly Color NOTIFICATION_PRIMARY = FromHex("2F4DE4");
        public static readonly Color SUCCESS_PRIMARY = FromHex("1E9E5A");
        public static readonly Color ERROR_PRIMARY = FromHex("F03D3D");

        public static readonly Color SUCCESS_700 = FromHex("17804A");
        public static readonly Color ALERT_700 = FromHex("C42B2B");

        public static readonly Color SuccessGreen = SUCCESS_PRIMARY;
        public static readonly Color WarningOrange = FromHex("F28C28");

        /// <summary>"RRGGBB" or "RRGGBBAA", with or without a leading '#'; white when it does not parse.</summary>
        public static Color FromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return Color.white;
            }

            return ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out Color colour)
                ? colour
                : Color.white;
        }
    }
}
