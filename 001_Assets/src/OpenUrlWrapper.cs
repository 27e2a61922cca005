using UnityEngine;

// Opens web addresses for the app.
public static class OpenUrlWrapper
{
    public static void OpenUrl(string url)
    {
        Application.OpenURL(url);
    }
}
