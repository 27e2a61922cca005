using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using Best.HTTP;
using QuanoRen;
using QuanoRen.Analytics;
using static QuanoRen.Analytics.ActivityTimerManager;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;
using IOPath = System.IO.Path;

/// <summary>
/// Calls need to be hooked up to a C# 'wrapper' script.
/// </summary>
public class Msix : MonoBehaviour
{
    [SerializeField] private int _minutesBeforeUpdateCheck = 60; // Only check for updates every 60 minutes.
    [SerializeField] private int _hoursBeforeShowUpdatePopup = 24; // Only show the update popup every 24 hours.
    
    private const string Dll = "MsixUpdater";

    enum UpdateAvailability
    {
        Unknown = 0,
        NoUpdates = 1,
        Available = 2,
        Required = 3,
        NotPackaged = -1,
        Error = -2,
        Timeout = -3,
        Cancelled = -4,
        ApartmentMismatch = -5
    }

    enum AppInstallerUriResult
    {
        Success = 1,
        NoUri = 0,
        NotPackaged = -1,
        Error = -2,
        Timeout = -3,
        Cancelled = -4,
        ApartmentMismatch = -5,
        BadParams = -9
    }
    
    // Check if app is packaged (MSIX)
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int Unity_IsRunningPackaged();

    // Check for updates
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int Unity_CheckAppInstallerUpdate();


    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    internal static extern int Unity_GetAppInstallerUri(StringBuilder buffer, int bufferChars);

    JigTimer _windowUpdateTimer;
    
    public void Awake()
    {
        // First start the timer. Purposefully don't have this in the start method because we don't need to be checking on ActivityTimerManager's install order.
        ActivityTimerManager.CreateTimer("windowsUpdateCheck");
        ActivityTimerManager.StartTimer("windowsUpdateCheck");
    }
    
    public void Start()
    {
        if (ActivityTimerManager.Instance == null ||
            !ActivityTimerManager.Instance.Timers.TryGetValue("windowsUpdateCheck", out var timer))
        {
            Debug.LogError("[MSIX] ActivityTimerManager is null or doesn't have a timer named 'windowsUpdateCheck'.");
            return;
        }

        _windowUpdateTimer = timer;
    }
    
    // Update is called once per frame
    void Update()
    {
        if (_windowUpdateTimer == null)
        {
            return;
        }

        if (_windowUpdateTimer.TotalEllapsedTime.TotalMinutes >= _minutesBeforeUpdateCheck)
        {
            ActivityTimerManager.ResetTimer("windowsUpdateCheck");
            
            if (CanShowUpdatePopup())
            {
                CheckForUpdates(showLoadingIndicator: false);
            }
        }
    }
    
    private bool CanShowUpdatePopup()
    {
        string lastSeenString = "";

        if (PlayerPrefs.HasKey("windowsUpdatePopupLastSeen"))
        {
            lastSeenString = PlayerPrefs.GetString("windowsUpdatePopupLastSeen");
        }

        if (lastSeenString != "")
        {
            var lastSeenParsed = DateTime.TryParse(lastSeenString, out var datetime);
            if (lastSeenParsed)
            {
                // Treat the parsed value as UTC
                datetime = DateTime.SpecifyKind(datetime, DateTimeKind.Utc);
                var utcNow = DateTime.UtcNow;
                var hoursSinceLastSeen = (utcNow - datetime).TotalHours;
                return hoursSinceLastSeen > _hoursBeforeShowUpdatePopup;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Downloads the .appinstaller file from the configured URI.
    /// On Windows MSIX apps, this will launch the .appinstaller with a native launch.
    /// On all other platforms, this will cause a failure.
    /// </summary>
    /// <returns>The path to the downloaded file</returns>
    /// <exception cref="InvalidOperationException">Thrown if there is no URI configured</exception>
    /// <exception cref="Exception">Thrown if there is a failure downloading and saving the file</exception>
    public static async Task<string> DownloadAppInstaller()
    {
        string appInstallerUri = GetAppInstallerUri();
        
        if (appInstallerUri.IsNullOrEmpty())
        {
            throw new InvalidOperationException("Cannot download app installer: no appinstaller URI is configured.");
        }

        try
        {
            Debug.Log($"[MSIX] Downloading .appinstaller file from: {appInstallerUri}");
            
            string tempDir = IOPath.Combine(IOPath.GetTempPath(), "QuanoRen");
            
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            
            string localFilePath = IOPath.Combine(tempDir, "QuanoRen.appinstaller");
            
            if (File.Exists(localFilePath))
            {
                File.Delete(localFilePath);
            }

            var tcs = new TaskCompletionSource<bool>();
            
            var request = new HTTPRequest(new Uri(appInstallerUri), (req, resp) =>
            {
                if (req.State == HTTPRequestStates.Finished && resp.IsSuccess)
                {
                    try
                    {
                        File.WriteAllBytes(localFilePath, resp.Data);
                        Debug.Log($"[MSIX] Successfully downloaded .appinstaller file to: {localFilePath}");
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[MSIX] Failed to save .appinstaller file: {ex.Message}");
                        tcs.SetException(ex);
                    }
                }
                else
                {
                    string errorMessage = $"Download failed. State: {req.State}";
                    
                    if (resp != null && !resp.IsSuccess)
                    {
                        errorMessage += $", Status: {resp.StatusCode}, Message: {resp.Message}";
                    }
                    
                    if (req.Exception != null)
                    {
                        errorMessage += $", Exception: {req.Exception.Message}";
                    }
                    
                    Debug.LogError($"[MSIX] {errorMessage}");
                    tcs.SetException(new Exception(errorMessage));
                }
            });
            
            request.SetTimeout(30);
            request.DownloadSettings.DisableCache = true;
            request.Send();

            await tcs.Task;
            
            return localFilePath;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MSIX] Exception during download: {ex.Message}");
            throw;
        }
    }
    
    /// <summary>
    /// Launches the .appinstaller file that has been downloaded.
    /// </summary>
    /// <param name="localFilePath">The path to the downloaded file.</param>
    /// <exception cref="FileNotFoundException">The file doesn't exist at the path.</exception>
    /// <exception cref="Exception">The launch of the file failed.</exception>
    public static void LaunchAppInstallerFile(string localFilePath)
    {
        if (string.IsNullOrEmpty(localFilePath) || !File.Exists(localFilePath))
        {
            Debug.LogError($"[MSIX] Cannot launch app installer. File does not exist: {localFilePath}");
            throw new FileNotFoundException("Cannot launch app installer. File does not exist.", localFilePath);
        }

        try
        {
            // Launch the .appinstaller file using the shell
            var startInfo = new ProcessStartInfo("explorer.exe", $"\"{localFilePath}\"")
            {
                UseShellExecute = false
            };
            
            Process.Start(startInfo);
            JigAnalytics.LogUpdateWillInstall();
            
            Debug.Log($"[MSIX] Successfully launched .appinstaller file via explorer.exe: {localFilePath}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MSIX] Failed to launch .appinstaller file: {ex.Message}");
            throw; // Re-throw to let the caller handle it
        }
    }
    
    /// <summary>
    /// **UWP and MSIX only**: Download .appinstaller file and then launch it. Will cause failure on non-UWP and non-MSIX platforms.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static async Task DownloadAndLaunchAppInstaller()
    {
        try
        {
            string localFilePath = await DownloadAppInstaller();
            LaunchAppInstallerFile(localFilePath);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MSIX] Exception during download and launch: {ex.Message}");
            throw; // Re-throw to let the caller handle it
        }
    }
    
    private static string GetAppInstallerUri()
    {
        var buffer = new StringBuilder(1024);
        var reasonCode = (AppInstallerUriResult)Unity_GetAppInstallerUri(buffer, buffer.Capacity);

        switch (reasonCode)
        {
            case AppInstallerUriResult.Success:
                return buffer.ToString();
            case AppInstallerUriResult.NoUri:
                Debug.LogWarning("[MSIX] No AppInstaller URI is configured.");
                break;
            case AppInstallerUriResult.NotPackaged:
                Debug.LogWarning("[MSIX] Not running as MSIX.");
                break;
            case AppInstallerUriResult.Error:
                Debug.LogError("[MSIX] Generic error retrieving AppInstaller URI.");
                break;
            case AppInstallerUriResult.BadParams:
                Debug.LogError("[MSIX] Invalid arguments passed to native call.");
                break;
            default:
                Debug.LogError($"[MSIX] Unexpected code from {nameof(Unity_GetAppInstallerUri)}: {reasonCode}");
                break;
        }
        
        return string.Empty;
    }

    /// <summary>
    /// Checks for updates asynchronously. Does not stall the main thread. Missing native libs return no-op.
    /// </summary>
    /// <param name="showLoadingIndicator">Enable/disable the loading UI that gets shown as the process is running.</param>
    public static void CheckForUpdates(bool showLoadingIndicator)
    {
        // Attempt to capture a main-thread SynchronizationContext (may be null if called off main thread)
        var mainThread = SynchronizationContext.Current;

        if (showLoadingIndicator)
        {
            LoadingIndicatorCanvasController.StartLoadingIndicator("windowsUpdateCheck", "Checking for updates...", 0.35f);    
        }
        
        Task.Run(() =>
        {
            try
            {
                if (Unity_IsRunningPackaged() != 1)
                {
                    return false;
                }
                var result = (UpdateAvailability)Unity_CheckAppInstallerUpdate();
                return result == UpdateAvailability.Available || result == UpdateAvailability.Required;
            }
            catch (Exception e)
            {
                Debug.LogError("[MSIX] Update check failed: " + e.Message);
                return false;
            }
        }).ContinueWith(t =>
        {
            // Default - something went wrong.
            bool success = false;

            if (t.IsCanceled)
            {
                success = false;
            }
            else if (t.IsFaulted)
            {
                Debug.LogError($"[MSIX] Update check task faulted: {t.Exception?.GetBaseException().Message}");
                success = false;
            }
            else
            {
                success = t.Result;
            }
            
            void OnMainThread(object state)
            {
                try
                {
                    if (showLoadingIndicator)
                    {
                        try
                        {
                            LoadingIndicatorCanvasController.StopLoadingIndicator("windowsUpdateCheck");    
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError($"[MSIX] Failed to stop loading indicator: {ex.Message}");
                        }
                    }
                    
                    if (success)
                    {
                        if (UIController.Instance != null && UIController.Instance.MainCanvasController.AutoUpdateToastNotificationController != null)
                        {
                            UIController.Instance.MainCanvasController.AutoUpdateToastNotificationController.Show();
                        }
                        else
                        {
                            Debug.LogError("[MSIX] UIController or AutoUpdateToastNotificationController is null");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[MSIX] Post-update UI failed: {ex.Message}");
                }
            }

            if (mainThread != null)
            {
                mainThread.Post(OnMainThread, null);
            }
            else
            {
                // No SynchronizationContext available — try executing directly (Unity APIs will work only if on main thread).
                OnMainThread(null);
            }
        });
    }
}
