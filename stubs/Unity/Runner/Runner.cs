// The host's runner: what the Unity player does for this project. It calls every [RuntimeInitializeOnLoadMethod]
// of the given assemblies (the project's own start), then runs frames, and takes the typed lines of the Player:
// frames N, click NAME, type NAME TEXT, hover NAME, key KEY, screen, link URL, pick PATH, the pointer and held keys
// (Runner.Pointer.cs), quit. The uGUI and UI Toolkit parts of the stand-in fill the partial methods below to reach
// their objects and elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Runner
    {
        public static bool QuitRequested { get; internal set; }

        // A deep link opened by the operating system; the deep-link plug-in hands it to the app's handler.
        public static event Action<string> LinkOpened;

        // The files the user will choose in the next native file pickers (`pick PATH`), first chosen first.
        public static readonly System.Collections.Generic.Queue<string> PickedFiles = new System.Collections.Generic.Queue<string>();

        static partial void ClickAnywhere(GameObject target);
        static partial void ClickObject(GameObject target, ref bool handled);
        static partial void ClickElement(string target, ref bool handled);
        static partial void TypeIntoObject(GameObject target, string text, ref bool handled);
        static partial void TypeIntoElement(string target, string text, ref bool handled);
        static partial void ShowComponent(Component component, string path, List<string> lines);
        static partial void ShowDocument(Component component, string path, List<string> lines);

        public static void Start(params Assembly[] assemblies)
        {
            QuitRequested = false;
            UnitySynchronizationContext.Install();
            // The device the Player plays as (QUANOREN_PLATFORM, a RuntimePlatform name: IPhonePlayer, Android); else as set.
            if (Enum.TryParse(Environment.GetEnvironmentVariable("QUANOREN_PLATFORM"), out RuntimePlatform platform)) Application.platform = platform;
            var methods = assemblies.SelectMany(SafeTypes).OrderBy(t => t.FullName, StringComparer.Ordinal)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.attribute != null && p.method.GetParameters().Length == 0 && !p.method.ContainsGenericParameters)
                .ToList();
            var order = new[]
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad,
            };
            foreach (RuntimeInitializeLoadType loadType in order)
                foreach (var (method, _) in methods.Where(p => p.attribute.loadType == loadType))
                {
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                }
        }

        static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public static void Frames(int count)
        {
            SerializedFieldFiller.Running++;
            try
            {
                for (int i = 0; i < count && !QuitRequested; i++) PlayerLoop.RunFrame();
            }
            finally
            {
                SerializedFieldFiller.Running--;
            }
        }

        // Every active object of the scene, in hierarchy order.
        static IEnumerable<GameObject> ActiveObjects() =>
            Scene.Roots.ToArray().Where(r => r.activeInHierarchy).SelectMany(r => r.SelfAndDescendants(false));

        public static bool Click(string target)
        {
            bool handled = false;
            GameObject go = FindObject(target);
            ClickAnywhere(go);
            if (go != null)
            {
                ClickObject(go, ref handled);
                if (!handled)
                {
                    go.SendMessage("OnMouseDown", null, SendMessageOptions.DontRequireReceiver);
                    go.SendMessage("OnMouseUp", null, SendMessageOptions.DontRequireReceiver);
                    go.SendMessage("OnMouseUpAsButton", null, SendMessageOptions.DontRequireReceiver);
                    handled = true;
                }
            }
            if (!handled) ClickElement(target, ref handled);
            return handled;
        }

        public static bool Type(string target, string text)
        {
            bool handled = false;
            GameObject go = FindObject(target);
            if (go != null) TypeIntoObject(go, text, ref handled);
            if (!handled) TypeIntoElement(target, text, ref handled);
            return handled;
        }

        public static GameObject FindObject(string nameOrPath)
        {
            foreach (GameObject root in Scene.Roots.ToArray())
            {
                if (!root.activeInHierarchy) continue;
                GameObject found = GameObject.FindIn(root, nameOrPath);
                if (found != null) return found;
            }
            return null;
        }

        internal static string PathOf(GameObject go)
        {
            var parts = new List<string>();
            for (Transform t = go.transform; t != null; t = t.parent) parts.Insert(0, t.gameObject.name);
            return string.Join("/", parts);
        }

        // Each active object and element that shows text, with its path and text.
        public static List<string> ScreenLines()
        {
            var lines = new List<string>();
            foreach (GameObject go in ActiveObjects().ToArray())
            {
                string path = PathOf(go);
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is Behaviour b && !b.enabled) continue;
                    ShowComponent(c, path, lines);
                    ShowDocument(c, path, lines);
                }
            }
            return lines;
        }

        public static void Link(string url)
        {
            Application.absoluteURL = url;
            LinkOpened?.Invoke(url);
        }

        public static void Quit()
        {
            PlayerLoop.SendToAll("OnApplicationQuit");
            Application.RaiseQuitting();
            QuitRequested = true;
        }

        // Runs one typed line; false once the line is `quit` or the app asked to quit.
        public static bool Execute(string line, TextWriter output)
        {
            line = line.Trim();
            if (line.Length == 0) return !QuitRequested;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            UnitySynchronizationContext.Install();
            SerializedFieldFiller.Running++;
            try
            {
                switch (command)
                {
                    case "frames":
                        Frames(int.TryParse(rest, out int n) ? n : 1);
                        break;
                    case "click":
                        if (!Click(rest)) output.WriteLine("Nothing to click named " + rest);
                        break;
                    case "type":
                    {
                        string target = TakeName(ref rest);
                        if (!Type(target, rest)) output.WriteLine("No field named " + target);
                        break;
                    }
                    case "key":
                        if (!Enum.TryParse(rest, true, out KeyCode key))
                        {
                            output.WriteLine("No key named " + rest);
                            break;
                        }
                        Input.SetKey(key, true);
                        try { Frames(1); } finally { Input.SetKey(key, false); }
                        break;
                    case "hover":
                        if (!Hover(rest)) output.WriteLine("Nothing to hover named " + rest);
                        break;
                    case "screen":
                        foreach (string l in ScreenLines()) output.WriteLine(l);
                        break;
                    case "link":
                        Link(rest);
                        break;
                    case "pick":
                        PickedFiles.Enqueue(rest);
                        break;
                    case "press" or "move" or "release" or "keydown" or "keyup":
                        if (!PointerOrKey(command, rest)) output.WriteLine("Cannot read " + line);
                        break;
                    case "quit":
                        Quit();
                        return false;
                    default:
                        output.WriteLine("Commands: frames N, click NAME, type NAME TEXT, key KEY, screen, link URL, pick PATH, press X Y, move X Y, release, keydown KEY, keyup KEY, quit");
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                SerializedFieldFiller.Running--;
            }
            return !QuitRequested;
        }

        static string TakeName(ref string rest)
        {
            string name;
            if (rest.StartsWith("\""))
            {
                int close = rest.IndexOf('"', 1);
                if (close < 0) close = rest.Length;
                name = rest.Substring(1, Math.Max(0, close - 1));
                rest = close + 1 < rest.Length ? rest.Substring(close + 1).TrimStart() : "";
                return name;
            }
            int space = rest.IndexOf(' ');
            name = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "" : rest.Substring(space + 1);
            return name;
        }

        // Clears the scene and the loop, so that each test starts as a fresh player does.
        public static void Reset()
        {
            // What OnDisable/OnDestroy make while the scene goes (a plug-in's hidden object) goes too.
            for (int pass = 0; pass < 10 && Scene.Roots.Count > 0; pass++)
                foreach (GameObject root in Scene.Roots.ToArray()) root.DestroyNow();
            PlayerLoop.Clear();
            UnitySynchronizationContext.Clear();
            PickedFiles.Clear();
            HoveredObjects.Clear();
            HoveredElements.Clear();
            QuitRequested = false;
            LinkOpened = null;
            Input.ResetDevices();
            ReleasePressed();
        }
    }
}
