using UnityEngine;

// The native helper for app checks and the clipboard; here it copies to the one clipboard the rest of the app uses.
public static class GetCheckAppInstalledPlugin
{
    public static void CopyToClipboard(string text)
    {
        GUIUtility.systemCopyBuffer = text ?? "";
    }
}
