/// <summary>
/// Calls need to be hooked up to a C# 'wrapper' script.
/// MacOS only - for Windows, use Msix.cs to interact with the MSIX updater.
/// </summary>
public class Sparkle : UnityEngine.MonoBehaviour
{
    public void CheckForUpdates()
    {
        UnityEngine.Debug.Log("[Sparkle] Not available in editor");
    }

    public void CheckForUpdatesInBackground()
    {
        UnityEngine.Debug.Log("[Sparkle] Not available in editor");
    }

    public void QuitAndStartNewVersion()
    {
        UnityEngine.Debug.Log("[Sparkle] Not available in editor");
    }

    public bool IsUpdateReady()
    {
        return false;
    }

    public bool CanCheckForUpdates()
    {
        return false;
    }

    public bool IsSessionInProgress()
    {
        return false;
    }
}
