// Stand-in for Unity's Resources: assets are the files under every folder named "Resources" in the build output,
// found by their path there without the extension. Text files load as TextAssets, PNG/JPEG images as textures of
// the header's size, WAV files as clips with their samples, anything else of a known kind as an empty asset of
// that type, `.prefab` files as prefabs (PrefabFile). A missing resource gives null; the same path loads the same instance while it is in use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes ?? new byte[0]; }

        public string text => Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), WeakReference<Object>> s_Loaded = new Dictionary<(string, Type), WeakReference<Object>>();

        static readonly string[] s_TextExtensions = { ".txt", ".json", ".xml", ".csv", ".bytes", ".html", ".htm", ".yaml", ".fnt", ".md" };
        static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg" };
        static readonly string[] s_AudioExtensions = { ".wav", ".mp3", ".ogg", ".aif", ".aiff" };
        static readonly string[] s_VideoExtensions = { ".mp4", ".mov", ".webm", ".m4v" };

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key = Normalise(path);
            if (s_Loaded.TryGetValue((key, systemTypeInstance), out var weak) && weak.TryGetTarget(out Object cached) && cached != null)
                return cached;
            foreach (string file in Candidates(key))
            {
                Object asset = Read(file, systemTypeInstance);
                if (asset == null) continue;
                asset.name = Path.GetFileNameWithoutExtension(file);
                s_Loaded[(key, systemTypeInstance)] = new WeakReference<Object>(asset);
                return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        // Every asset of the type in the folder and its subfolders (or the one asset the path names).
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string key = Normalise(path ?? string.Empty);
            var found = new List<Object>();
            var seen = new HashSet<string>();
            foreach (string root in Roots())
            {
                string folder = key.Length == 0 ? root : Path.Combine(root, key);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                    string assetPath = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
                    if (!seen.Add(assetPath)) continue;
                    Object asset = Load(assetPath, systemTypeInstance);
                    if (asset != null) found.Add(asset);
                }
            }
            if (found.Count == 0 && Load(key, systemTypeInstance) is Object single) found.Add(single);
            return found.ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));

        public static ResourceRequest LoadAsync(string path, Type type) => new ResourceRequest { asset = Load(path, type) };

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType(typeof(T), true).Cast<T>().ToArray();

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var entry in s_Loaded.Where(e => e.Value.TryGetTarget(out Object o) && ReferenceEquals(o, assetToUnload)).ToList())
                s_Loaded.Remove(entry.Key);
        }

        // Assets nobody holds any more are let go; a later Load reads them again.
        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            foreach (var entry in s_Loaded.Where(e => !e.Value.TryGetTarget(out _)).ToList())
                s_Loaded.Remove(entry.Key);
            return new AsyncOperation();
        }

        static string Normalise(string path) => path.Replace('\\', '/').Trim('/');

        static IEnumerable<string> Roots()
        {
            string baseDir = AppContext.BaseDirectory;
            if (!Directory.Exists(baseDir)) yield break;
            string direct = Path.Combine(baseDir, "Resources");
            if (Directory.Exists(direct)) yield return direct;
            foreach (string dir in Directory.EnumerateDirectories(baseDir, "Resources", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
                if (dir != direct) yield return dir;
        }

        static IEnumerable<string> Candidates(string key)
        {
            foreach (string root in Roots())
            {
                string full = Path.Combine(root, key);
                string folder = Path.GetDirectoryName(full);
                string name = Path.GetFileName(full);
                if (folder == null || name.Length == 0 || !Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                    if (Path.GetFileNameWithoutExtension(file) == name && Path.GetExtension(file) != ".meta") yield return file;
            }
        }

        static bool Is(string file, string[] extensions) => extensions.Contains(Path.GetExtension(file).ToLowerInvariant());

        static Object Read(string file, Type type)
        {
            if (type == typeof(TextAsset) || (type == typeof(Object) && Is(file, s_TextExtensions)))
                return new TextAsset(File.ReadAllBytes(file));
            if (Is(file, s_ImageExtensions) && type.IsAssignableFrom(typeof(Texture2D)))
                return AssetDecoding.Texture(File.ReadAllBytes(file));
            if (Is(file, s_ImageExtensions) && type == typeof(Sprite))
            {
                Texture2D texture = AssetDecoding.Texture(File.ReadAllBytes(file));
                return texture == null ? null : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            if (Is(file, s_AudioExtensions) && type.IsAssignableFrom(typeof(AudioClip)))
                return AssetDecoding.Audio(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));
            if (Is(file, s_VideoExtensions) && type.IsAssignableFrom(typeof(Video.VideoClip)))
                return new Video.VideoClip();
            if (Path.GetExtension(file) == ".prefab" && type.IsAssignableFrom(typeof(GameObject)))
                return PrefabFile.Read(File.ReadAllText(file));
            return null;
        }
    }
}
