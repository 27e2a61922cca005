// What loading a scene gives a VisualTreeAsset field: the .uxml file of the build output named after the field
// (`_keyboardShortcutsUXML` -> KeyboardShortcuts.uxml).
using System;
using UnityEngine.UIElements;

namespace UnityEngine
{
    internal static partial class SerializedFieldFiller
    {
        static partial void LoadAsset(Type type, string fieldName, ref Object asset)
        {
            if (type != typeof(VisualTreeAsset)) return;
            string name = ObjectName(fieldName);
            if (name.EndsWith("uxml", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            string path = UxmlFiles.Find(name + ".uxml");
            if (path != null) asset = VisualTreeAsset.Load(path);
        }
    }
}
