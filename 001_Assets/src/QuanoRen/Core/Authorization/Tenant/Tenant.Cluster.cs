using Boomlagoon.JSON;
using QuanoRen.UI;

namespace QuanoRen.Core.Authorization.Tenant
{
    // The team's brand: the Pro style with the team's colours, as the server sent them.
    public partial class Tenant
    {
        [System.NonSerialized]
        public JigUIStyle Style;

        partial void ReadStyle(JSONObject json)
        {
            Style = JigUIStyle.DefaultPro;
            if (!string.IsNullOrEmpty(ColorHex1))
                Style.Colors[StyleColor.Color1] = ColorHex1.TrimStart('#');
            if (!string.IsNullOrEmpty(ColorHex2))
                Style.Colors[StyleColor.Color2] = ColorHex2.TrimStart('#');
        }
    }
}
