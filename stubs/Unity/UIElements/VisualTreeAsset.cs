// Stand-in for UXML: a VisualTreeAsset reads its .uxml file for real. Each tag makes an element of the type of
// that name (the tag's XML namespace is the C# namespace: UnityEngine.UIElements or the project's own
// [UxmlElement] types), added through the parent's content container; `name`, `class`, `style` (display,
// visibility, position, left/top/right/bottom, width/height, opacity) and every other attribute whose name
// matches a settable property (kebab-case, `show-label` -> ShowLabel) are applied. <Template>/<Instance>
// clone another file. Of its <Style> sheets (.uss, by a path from it) only the `display` of one-class rules (`.a { display: none; }`)
// is read: they apply to the element the sheets are cloned into and its descendants, under their inline style.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute
    {
        public UxmlElementAttribute() { }
        public UxmlElementAttribute(string name) { this.name = name; }
        public string name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public UxmlAttributeAttribute() { }
        public UxmlAttributeAttribute(string name) { this.name = name; }
        public string name { get; }
    }

    public class VectorImage : ScriptableObject
    {
        public float width => 0f;
        public float height => 0f;
    }

    public class VisualTreeAsset : ScriptableObject
    {
        string m_Path;
        XElement m_Root;

        internal static VisualTreeAsset Load(string path) =>
            new VisualTreeAsset { m_Path = path, name = Path.GetFileNameWithoutExtension(path) };

        XElement Root => m_Root ??= m_Path == null ? new XElement("UXML") : XDocument.Load(m_Path).Root;

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            var templates = new Dictionary<string, VisualTreeAsset>();
            foreach (XElement child in Root.Elements()) Build(child, target, templates);
        }

        void Build(XElement node, VisualElement parent, Dictionary<string, VisualTreeAsset> templates)
        {
            string tag = node.Name.LocalName;
            if (tag == "Style")
            {
                string sheet = Path.Combine(Path.GetDirectoryName(m_Path) ?? "", ((string)node.Attribute("src") ?? "").Split('?')[0]);
                if (File.Exists(sheet)) (parent.m_SheetDisplay ??= new List<KeyValuePair<string, DisplayStyle>>()).AddRange(UssDisplayRules.Read(sheet));
                return;
            }
            if (tag == "Template")
            {
                string src = (string)node.Attribute("src") ?? "";
                string file = Path.Combine(Path.GetDirectoryName(m_Path) ?? "", src.Split('?')[0]);
                templates[(string)node.Attribute("name") ?? Path.GetFileNameWithoutExtension(src)] = Load(File.Exists(file) ? file : UxmlFiles.Find(Path.GetFileName(src)));
                return;
            }
            VisualElement element;
            if (tag == "Instance" || tag == "TemplateContainer")
            {
                string id = (string)node.Attribute("template");
                element = templates.TryGetValue(id ?? "", out VisualTreeAsset t) && t != null ? t.CloneTree() : new TemplateContainer(id);
            }
            else
            {
                Type type = UxmlTypes.Find(node.Name.NamespaceName, tag);
                if (type == null)
                {
                    Debug.LogWarning($"UXML: no element type {node.Name.NamespaceName}.{tag} in {name}");
                    type = typeof(VisualElement);
                }
                element = (VisualElement)Activator.CreateInstance(type);
            }
            foreach (XAttribute a in node.Attributes())
                if (!a.IsNamespaceDeclaration) Apply(element, a.Name.LocalName, a.Value);
            parent.Add(element);
            foreach (XElement child in node.Elements()) Build(child, element, templates);
        }

        static void Apply(VisualElement e, string attribute, string value)
        {
            switch (attribute)
            {
                case "name": e.name = value; return;
                case "class":
                    foreach (string c in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    return;
                case "style": ApplyStyle(e.style, value); return;
                case "template": case "src": return;
            }
            string key = attribute.Replace("-", "");
            PropertyInfo p = e.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.CanWrite && x.GetIndexParameters().Length == 0 && string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.DeclaringType == e.GetType() ? 0 : 1).FirstOrDefault();
            if (p == null) return;
            object converted = Convert(value, p.PropertyType);
            if (converted != null) p.SetValue(e, converted);
        }

        static object Convert(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.TryParse(value, out bool b) ? b : null;
            if (type == typeof(int)) return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null;
            if (type == typeof(long)) return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : null;
            if (type == typeof(float)) return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : null;
            if (type.IsEnum) return Enum.TryParse(type, value.Replace("-", ""), true, out object en) ? en : null;
            if (type == typeof(Color)) return ColorUtility.TryParseHtmlString(value, out Color c) ? c : null;
            return null;
        }

        static void ApplyStyle(IStyle style, string css)
        {
            foreach (string declaration in css.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                string prop = declaration.Substring(0, colon).Trim(), v = declaration.Substring(colon + 1).Trim();
                switch (prop)
                {
                    case "display": style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": style.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "position": style.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "opacity": style.opacity = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "left": style.left = ParseLength(v); break;
                    case "top": style.top = ParseLength(v); break;
                    case "right": style.right = ParseLength(v); break;
                    case "bottom": style.bottom = ParseLength(v); break;
                    case "width": style.width = ParseLength(v); break;
                    case "height": style.height = ParseLength(v); break;
                    case "max-height": style.maxHeight = ParseLength(v); break;
                }
            }
        }

        static Length ParseLength(string v) =>
            v.EndsWith("%") ? Length.Percent(float.Parse(v.TrimEnd('%'), CultureInfo.InvariantCulture))
                            : new Length(float.Parse(v.Replace("px", ""), CultureInfo.InvariantCulture));
    }

    internal static class UxmlTypes
    {
        static readonly Dictionary<string, Type> s_Cache = new Dictionary<string, Type>();

        internal static Type Find(string ns, string tag)
        {
            string full = string.IsNullOrEmpty(ns) ? tag : ns + "." + tag;
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(full, out Type cached)) return cached;
                Type[] elements = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types)
                    .Where(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
                Type found = elements.FirstOrDefault(t => t.FullName == full) ??
                             elements.FirstOrDefault(t => t.GetCustomAttribute<UxmlElementAttribute>()?.name == tag) ??
                             elements.FirstOrDefault(t => t.Name == tag);
                return s_Cache[full] = found;
            }
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }

    // The .uxml files of the build output, by file name.
    internal static class UssDisplayRules
    {
        internal static List<KeyValuePair<string, DisplayStyle>> Read(string file) =>
            System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"\.([\w-]+)\s*\{[^}]*?display\s*:\s*(none|flex)")
                .Select(m => new KeyValuePair<string, DisplayStyle>(m.Groups[1].Value, m.Groups[2].Value == "none" ? DisplayStyle.None : DisplayStyle.Flex)).ToList();
    }

    internal static class UxmlFiles
    {
        static Dictionary<string, string> s_Files;

        internal static string Find(string fileName)
        {
            s_Files ??= Directory.EnumerateFiles(AppContext.BaseDirectory, "*.uxml", SearchOption.AllDirectories)
                .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return s_Files.TryGetValue(fileName, out string path) ? path : null;
        }
    }
}
