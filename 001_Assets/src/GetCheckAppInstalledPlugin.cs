using UnityEngine;

// The native helper for app checks and the clipboard; here the clipboard is kept in memory.
public static class GetCheckAppInstalledPlugin
{
    public static string Clipboard { get; private set; } = "";

    public static void CopyToClipboard(string text)
    {
        Clipboard = text ?? "";
        Debug.Log("Copied to the clipboard: " + Clipboard);
    }
}
