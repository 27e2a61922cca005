// The uGUI part of the filling of serialized fields: a field of an abstract UI type holds what a scene would put there,
// and a button or toggle is wired to its owner's handler as a scene's inspector wires it: `_submitButton` calls
// `OnSubmitButtonClicked()`, `_soundToggle` calls `OnSoundToggleValueChanged(bool)`, a device's variant of a control
// (`_createJigButton_IPAD`) calls the control's handler (`OnCreateJigButtonClicked()`). A scroll view holds its content, as
// a scene's Scroll View does.
using System;
using System.Reflection;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static partial class SerializedFieldFiller
    {
        static partial void ConcreteComponent(Type type, ref Type concrete)
        {
            if (type == typeof(Graphic) || type == typeof(MaskableGraphic)) concrete = typeof(Image);
            else if (type == typeof(TMP_Text)) concrete = typeof(TextMeshProUGUI);
        }

        static partial void Wire(object owner, FieldInfo field, object value)
        {
            string name = field.Name.TrimStart('_');
            if (name.StartsWith("m_")) name = name.Substring(2);
            foreach (string device in new[] { "_IPAD", "_IPHONE", "_DESKTOP" })
                if (name.EndsWith(device)) name = name.Substring(0, name.Length - device.Length);
            if (value is ScrollRect scroll && scroll.content == null)
            {
                var content = new GameObject("Content", scroll.gameObject.m_InScene, true);
                content.transform.SetParent(scroll.transform, false);
                scroll.content = (RectTransform)content.transform;
            }
            if (name.Length == 0 || !(owner is MonoBehaviour target)) return;
            name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (value is Button button && target.GetType().GetMethod("On" + name + "Clicked", flags, null, Type.EmptyTypes, null) is MethodInfo onClick)
                button.onClick.AddListener(() => onClick.Invoke(target, null));
            else if (value is Toggle toggle && target.GetType().GetMethod("On" + name + "ValueChanged", flags, null, new[] { typeof(bool) }, null) is MethodInfo onChange)
                toggle.onValueChanged.AddListener(on => onChange.Invoke(target, new object[] { on }));
        }
    }
}
