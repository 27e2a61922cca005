// The uGUI part of the filling of serialized fields: a field of an abstract UI type holds what a scene would put there,
// and a button or toggle is wired to its owner's handler as a scene's inspector wires it: `_submitButton` calls
// `OnSubmitButtonClicked()`, `_soundToggle` calls `OnSoundToggleValueChanged(bool)`, `_searchInputField` calls
// `OnSearchInputFieldValueChanged(string)` (else `OnEmailInputValueChanged(string)` for `_emailInputField`), `_typeDropdown` `OnTypeDropdownValueChanged(int)` (else by its last word: `_optionsDropdown` `OnDropdownValueChanged(int)`), `_colorSlider` `OnColorSliderValueChanged(float)`; an app's switch (its
// own serialized `_onValueChanged`) is wired as a toggle. A button whose owner has no such handler calls the one
// handler whose longer name ends in the field's and names no field of its own
// (`_signupButton` calls `OnUniversalSignupButtonClicked()`; `OnDisabledReplaceModelButtonClicked()` stays with
// `_disabledReplaceModelButton`; a handler whose parameters all have defaults is called with them); else `_duplicateButton` calls `OnDuplicateClicked()`; else `On<Field>Selected()` (a tab's
// button). A device's variant of a control (`_createJigButton_IPAD`) calls the control's handler
// (`OnCreateJigButtonClicked()`). A project's control that carries a button calls the same handler, and its own
// events (`_onSelected`) call `On<Field><Event>()` (one handing on a Vector2, `_onDragged`, `On<Field><Event>(Vector2)`), or the same with the control's whole type name for the field's last
// word (`_shareButton`, a SwitchButton: `OnShareSwitchButtonSelected()`); a toggle button's `OnToggleValueChanged` calls
// `On<Field>ValueChanged(bool)` (`_optionsToggleButton`: `OnOptionsToggleValueChanged`). A scroll rect holds its viewport and content.
using System;
using System.Collections.Generic;
using System.Linq;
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
            if (name.Length == 0 || !(owner is MonoBehaviour target)) return;
            name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (value is Button button && (Handler(target.GetType(), "On" + name + "Clicked") ?? LongerHandler(target.GetType(), name)
                    ?? (name.EndsWith("Button") ? target.GetType().GetMethod("On" + name.Substring(0, name.Length - 6) + "Clicked", flags, null, Type.EmptyTypes, null) : null)
                    ?? target.GetType().GetMethod("On" + name + "Selected", flags, null, Type.EmptyTypes, null)) is MethodInfo onClick)
                SceneCall(button.onClick, target, owner => (UnityEngine.Events.UnityAction)(() => onClick.Invoke(owner, Defaults(onClick))));
            else if (value is Toggle toggle && target.GetType().GetMethod("On" + name + "ValueChanged", flags, null, new[] { typeof(bool) }, null) is MethodInfo onChange)
                SceneCall(toggle.onValueChanged, target, owner => (UnityEngine.Events.UnityAction<bool>)(on => onChange.Invoke(owner, new object[] { on })));
            else if (value is Slider slider && target.GetType().GetMethod("On" + name + "ValueChanged", flags, null, new[] { typeof(float) }, null) is MethodInfo onSlide)
                SceneCall(slider.onValueChanged, target, owner => (UnityEngine.Events.UnityAction<float>)(v => onSlide.Invoke(owner, new object[] { v })));
            else if (value is TMP_Dropdown dropdown && (target.GetType().GetMethod("On" + name + "ValueChanged", flags, null, new[] { typeof(int) }, null)
                    ?? target.GetType().GetMethod("On" + name.Substring(Enumerable.Range(1, name.Length - 1).LastOrDefault(i => char.IsUpper(name[i]))) + "ValueChanged", flags, null, new[] { typeof(int) }, null)) is MethodInfo onChoice)
                SceneCall(dropdown.onValueChanged, target, owner => (UnityEngine.Events.UnityAction<int>)(index => onChoice.Invoke(owner, new object[] { index })));
            else if (value is TMP_InputField input && (target.GetType().GetMethod("On" + name + "ValueChanged", flags, null, new[] { typeof(string) }, null)
                    ?? (name.EndsWith("Field") ? target.GetType().GetMethod("On" + name.Substring(0, name.Length - 5) + "ValueChanged", flags, null, new[] { typeof(string) }, null) : null)) is MethodInfo onText)
                input.onValueChanged.AddListener(text => // unless the owner's code adds the handler itself
                {
                    if (!input.onValueChanged.Listeners.Any(d => d.Method == onText && d.Target == target)) onText.Invoke(target, new object[] { text });
                });
            else if (value is Component control && !(value is Selectable))
            {
                // A control of the project's that is a button (it carries one) calls On<Field>Clicked(); its own events
                // (`_onSelected`) call On<Field><Event>() (`_createButton`'s: OnCreateButtonSelected()).
                if (control.GetComponent<Button>() is Button carried && Handler(target.GetType(), "On" + name + "Clicked") is MethodInfo onCarriedClick)
                    SceneCall(carried.onClick, target, owner => (UnityEngine.Events.UnityAction)(() => onCarriedClick.Invoke(owner, Defaults(onCarriedClick))));
                foreach (FieldInfo e in SerializedFields(control.GetType())
                    .Where(f => f.FieldType == typeof(UnityEngine.Events.UnityEvent) || f.FieldType == typeof(UnityEngine.Events.UnityEvent<Vector2>)))
                {
                    string evt = e.Name.TrimStart('_');
                    if (!evt.StartsWith("on", StringComparison.OrdinalIgnoreCase) || evt.Length < 3) continue;
                    evt = char.ToUpperInvariant(evt[2]) + evt.Substring(3);
                    if (e.GetValue(control) is UnityEngine.Events.UnityEvent unityEvent && (target.GetType().GetMethod("On" + name + evt, flags, null, Type.EmptyTypes, null)
                            ?? target.GetType().GetMethod("On" + WithTypeName(name, control.GetType()) + evt, flags | BindingFlags.IgnoreCase, null, Type.EmptyTypes, null)) is MethodInfo handler)
                        SceneCall(unityEvent, target, owner => (UnityEngine.Events.UnityAction)(() => handler.Invoke(owner, null)));
                    // An event that hands on a value (a joystick's `_onDragged`, its Vector2) calls On<Field><Event>(value).
                    else if (e.GetValue(control) is UnityEngine.Events.UnityEvent<Vector2> moved
                            && target.GetType().GetMethod("On" + name + evt, flags, null, new[] { typeof(Vector2) }, null) is MethodInfo onMoved)
                        SceneCall(moved, target, owner => (UnityEngine.Events.UnityAction<Vector2>)(v => onMoved.Invoke(owner, new object[] { v })));
                }
                // The app's own switch (its serialized `_onValueChanged` a UnityEvent<bool>) is wired as a toggle is; so is a
                // toggle button's `OnToggleValueChanged`, a `...ToggleButton` as its toggle (`_optionsToggleButton`: OnOptionsToggleValueChanged(bool)).
                string toggleName = name.EndsWith("ToggleButton") ? name.Substring(0, name.Length - 6) : name;
                if ((control.GetType().GetField("_onValueChanged", flags) ?? control.GetType().GetField("OnToggleValueChanged"))?.GetValue(control) is Events.UnityEvent<bool> switched
                        && target.GetType().GetMethod("On" + toggleName + "ValueChanged", flags, null, new[] { typeof(bool) }, null) is MethodInfo onSwitch)
                    SceneCall(switched, target, owner => (UnityEngine.Events.UnityAction<bool>)(on => onSwitch.Invoke(owner, new object[] { on })));
            }
            // A ScrollRect holds its viewport and the content inside it, as uGUI's Scroll View is made.
            if (value is ScrollRect scroll && scroll.content == null)
            {
                scroll.viewport = (RectTransform)NewChild("Viewport", scroll.gameObject, true).transform;
                scroll.content = (RectTransform)NewChild("Content", scroll.viewport.gameObject, true).transform;
            }
        }

        // The field's name with its control's whole type name for the last word they share (`ShareButton`, a SwitchButton: ShareSwitchButton).
        static string WithTypeName(string name, Type type)
        {
            int word = Enumerable.Range(1, type.Name.Length - 1).LastOrDefault(i => char.IsUpper(type.Name[i]));
            string last = type.Name.Substring(word);
            return word > 0 && name.EndsWith(last) ? name.Substring(0, name.Length - last.Length) + type.Name : name;
        }

        // The click handler of that name: one of no parameters, else one whose parameters all have defaults
        // (`OnTeamModelsButtonClicked(bool getLibrary = true)`), called with them as the inspector's call would be.
        static MethodInfo Handler(Type owner, string name) =>
            owner.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) ??
            owner.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length > 0 && m.GetParameters().All(p => p.HasDefaultValue));

        static object[] Defaults(MethodInfo method) => method.GetParameters().Select(p => p.DefaultValue).ToArray();

        static MethodInfo LongerHandler(Type owner, string name)
        {
            var fields = new HashSet<string>(SerializedFields(owner).Select(f => f.Name.TrimStart('_')), StringComparer.OrdinalIgnoreCase);
            var handlers = owner.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.GetParameters().Length == 0 && m.Name.StartsWith("On") && m.Name.EndsWith(name + "Clicked") && m.Name.Length > name.Length + 9)
                .Where(m => !fields.Contains(m.Name.Substring(2, m.Name.Length - 9))).ToArray();
            return handlers.Length == 1 ? handlers[0] : null;
        }
    }
}
