// Stand-in for Unity's Debug, Application, Screen and SystemInfo. Logs go to standard output as they come and
// to Application.logMessageReceived; OpenURL prints the address instead of opening a browser.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Lumin = 33, Stadia = 34, VisionOS = 47,
    }

    public enum SystemLanguage { English = 10, French = 14, German = 15, Japanese = 22, Spanish = 34, Unknown = 43 }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    [Flags]
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), context);
        public static void LogException(Exception exception) => LogException(exception, null);
        // With QUANOREN_STACK=1 the stack trace is printed too, as Unity's console shows it.
        public static void LogException(Exception exception, Object context) =>
            Emit(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}" +
                (Environment.GetEnvironmentVariable("QUANOREN_STACK") == "1" ? "\n" + exception.StackTrace : ""), exception.StackTrace ?? "");
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, context); }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }

        static void Write(LogType type, object message, Object context) => Emit(type, message?.ToString() ?? "Null", Environment.StackTrace);

        static readonly object s_Lock = new object();

        static void Emit(LogType type, string message, string stackTrace)
        {
            lock (s_Lock)
            {
                string prefix = type switch { LogType.Log => "", LogType.Warning => "Warning: ", _ => type + ": " };
                Console.Out.WriteLine(prefix + message);
                Console.Out.Flush();
            }
            Application.RaiseLog(message, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<string> deepLinkActivated;
        public static event Action lowMemory;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        // Set by the Player, and by tests that try another platform's path.
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        public static string version =>
            Assembly.Load("QuanoRen").GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";

        public static string productName => "QuanoRen";
        public static string companyName => "QuanoRen";
        public static string identifier => "com.quanoren.app";
        public static string unityVersion => "2022.3.11f1";
        public static string absoluteURL { get; set; } = "";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool isMobilePlatform => platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.Android;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("QUANOREN_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quanoren");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(persistentDataPath, "cache");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string consoleLogPath => "";

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        // No permission prompt here: a request is granted at once, and what was granted reads back.
        static UserAuthorization s_Authorized;

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            s_Authorized |= mode;
            return new AsyncOperation();
        }

        public static bool HasUserAuthorization(UserAuthorization mode) => (s_Authorized & mode) == mode;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            Debug.Log("Application.Quit(" + exitCode + ")");
            Runner.QuitRequested = true;
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static int sleepTimeout { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class SystemInfo
    {
        public static DeviceType deviceType => Application.isMobilePlatform ? DeviceType.Handheld : DeviceType.Desktop;
        public static string deviceModel => "Stand-in";
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceUniqueIdentifier => "standin-" + Environment.MachineName.ToLowerInvariant();
        public static int systemMemorySize => 16384;
        public static int graphicsMemorySize => 4096;
        public static string graphicsDeviceName => "Stand-in renderer";
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "x86_64";
        public static bool supportsGyroscope => false;
        public static bool supportsAccelerometer => false;
    }
}
