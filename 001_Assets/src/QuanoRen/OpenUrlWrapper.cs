using UnityEngine;

namespace QuanoRen
{
    /// <summary>Opens web pages from the app.</summary>
    public static class OpenUrlWrapper
    {
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            Application.OpenURL(url);
        }
    }
}
