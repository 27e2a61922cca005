using System;
using System.Linq;
using QuanoRen.Core.ServerResponse.EmbedTemplate;

namespace QuanoRen.Core.Sharing
{
    // Writes the HTML that embeds a jig in a web page: the viewer's address with the chosen parameters, in an iframe.
    public static class EmbedGenerator
    {
        public static string GetEmbedCode(Response template, EmbedJigResponse[] parameters)
        {
            string viewerUrl = string.IsNullOrEmpty(template?.viewerUrl) ? ServerIOCore.JigViewerUrl : template.viewerUrl;
            string query = string.Join("&", (parameters ?? Array.Empty<EmbedJigResponse>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.name) && !string.IsNullOrEmpty(p.EmbedValue))
                .Select(p => Uri.EscapeDataString(p.name) + "=" + Uri.EscapeDataString(p.EmbedValue)));
            string src = query.Length > 0 ? viewerUrl + "?" + query : viewerUrl;
            int width = template != null && template.width > 0 ? template.width : 640;
            int height = template != null && template.height > 0 ? template.height : 480;
            return $"<iframe src=\"{src}\" width=\"{width}\" height=\"{height}\" frameborder=\"0\" allow=\"fullscreen; xr-spatial-tracking\" allowfullscreen></iframe>";
        }
    }
}
