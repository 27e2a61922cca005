// Stand-in for a prefab asset under a Resources folder (the first commit holds no prefabs): a `.prefab` file in JSON,
// written with just the objects and components the code reaches: {"name", "rect", "active", "components": {"Type":
// {"field": "path"}}, "children": [...]}. A type is named by its full name (any loaded assembly); a field's value is the path,
// from the object, of the object whose component of the field's type it holds; an event's value ({"path":
// "Type.Method"}) is the call of no arguments its inspector wires, on that object's component ("..": the parent's), remapped
// to the copy by Instantiate. The prefab is inactive and outside the scene, as a prefab asset is; Instantiate makes active copies.
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    internal static class PrefabFile
    {
        internal static GameObject Read(string json)
        {
            JObject root = JObject.Parse(json);
            GameObject prefab = Build(root, null);
            Wire(root, prefab);
            return prefab;
        }

        static GameObject Build(JObject node, GameObject parent)
        {
            // A child the object already holds under that name (made for its component's field, as the scene fills it) is that child.
            var go = parent?.transform.Find((string)node["name"])?.gameObject ?? new GameObject((string)node["name"], false, (bool?)node["rect"] ?? false);
            if (parent == null) go.m_ActiveSelf = false;
            else go.transform.SetParent(parent.transform, false);
            foreach (JProperty c in (node["components"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                if (go.GetComponent(TypeNamed(c.Name)) == null) go.AddComponent(TypeNamed(c.Name));
            foreach (JObject child in node["children"] ?? new JArray()) Build(child, go);
            if (parent != null && (bool?)node["active"] == false) go.SetActive(false);
            return go;
        }

        static void Wire(JObject node, GameObject go)
        {
            foreach (JProperty c in (node["components"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                Component component = go.GetComponent(TypeNamed(c.Name));
                foreach (JProperty f in ((JObject)c.Value).Properties())
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    PropertyInfo p = component.GetType().GetProperty(f.Name, flags);
                    FieldInfo field = p == null ? component.GetType().GetField(f.Name, flags) : null;
                    Type type = p?.PropertyType ?? field.FieldType;
                    if (f.Value is JObject calls)
                    {
                        foreach (JProperty call in calls.Properties())
                        {
                            string named = (string)call.Value;
                            Type holder = TypeNamed(named.Substring(0, named.LastIndexOf('.')));
                            MethodInfo method = holder.GetMethod(named.Substring(named.LastIndexOf('.') + 1), flags, null, Type.EmptyTypes, null);
                            SerializedFieldFiller.SceneCall((Events.UnityEventBase)(p?.GetValue(component) ?? field.GetValue(component)),
                                (call.Name == ".." ? go.transform.parent : go.transform.Find(call.Name)).GetComponent(holder), owner => (Events.UnityAction)(() => method.Invoke(owner, null)));
                        }
                        continue;
                    }
                    Transform target = go.transform.Find((string)f.Value);
                    object value = type == typeof(GameObject) ? target.gameObject : target.GetComponent(type);
                    if (p != null) p.SetValue(component, value); else field.SetValue(component, value);
                }
            }
            foreach (JObject child in node["children"] ?? new JArray()) Wire(child, go.transform.Find((string)child["name"]).gameObject);
        }

        static Type TypeNamed(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
            ?? throw new TypeLoadException("Prefab names an unknown type " + name);
    }
}
