// What loading a scene does for a component's serialized fields (public or [SerializeField], not static, not
// [NonSerialized]) that are still null: a component type gets a new child object named after the field,
// carrying that component (a type being filled higher up reuses that instance; a singleton with a static
// `Instance` of its own type gets that Instance); a GameObject gets a new child object; an asset gets a blank
// one; a curve the straight line from 0 to 1 (an ease that eases nothing); a [Serializable] class a new instance
// (one its initialiser made is filled inside as well); a list or array an empty one; a string "". A field whose name
// ends in "Prefab" or "Template", or starts with the prefix "PRFB_", or whose every read is the original handed to
// Instantiate, holds a prefab: an inactive object outside the scene, or the `.prefab` file under a Resources folder at
// `<owner's type>/<field's object name>` where one is written. A project's component type (not a control) of which the
// scene holds one object, not up the owner's line, gets that object (a Camera or a plug-in's component, the main
// camera's; not in a prefab), unless the owner holds its own (several fields of the type, or a group gathering them:
// GetComponentsInChildren<T>; of several cameras, all but the one named main); one that a holder up the line declares
// under its type's name gets the holder's object, made where the holder holds it. An object a
// group of the owner gathers is made inside that group (a switch group's buttons), and a label named after a button or
// panel of the owner inside it (`_upgradeButtonLabel`, `_errorLabel` of `_errorPanel`). A new object also carries the
// components that the code fetches from it (GetComponent<T>() or TryGetComponent<T>(out) on the component itself, or
// on a field's object or its Instantiate copy (the field read directly or through its property), held or not in a
// local, or on the copy a method makes of the parameter
// the field is passed as, kept in a local or a field; and what those components fetch from their own object: a tile
// prefab's RectTransform); so does a scene object a field is given. A component the app's code adds while the runner
// runs it (a frame, a typed line) keeps its object references null, as Unity's AddComponent does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace UnityEngine
{
    internal static partial class SerializedFieldFiller
    {
        const int MaxDepth = 7;
        static readonly List<Component> s_Filling = new List<Component>();
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        // Lets a part of the stand-in load an asset a field names (a VisualTreeAsset its .uxml file).
        static partial void LoadAsset(Type type, string fieldName, ref Object asset);

        // Lets a part of the stand-in name the component a scene would hold for an abstract type (an Image for a Graphic).
        static partial void ConcreteComponent(Type type, ref Type concrete);
        static partial void Wire(object owner, FieldInfo field, object value);

        // The calls a scene's inspector wires (persistent listeners): Instantiate gives the copy's event the same call
        // on the copied owner, as Unity remaps a prefab's persistent calls; listeners added by code are not copied.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Delegate, Tuple<Object, Func<Object, Delegate>>> s_SceneCalls = new();

        internal static void SceneCall(Events.UnityEventBase e, Object owner, Func<Object, Delegate> call)
        {
            Delegate listener = call(owner);
            s_SceneCalls.AddOrUpdate(listener, Tuple.Create(owner, call));
            e.Listeners.Add(listener);
        }

        internal static void CopySceneCalls(Events.UnityEventBase from, Events.UnityEventBase to, Dictionary<Object, Object> map)
        {
            foreach (Delegate listener in from.Listeners)
                if (s_SceneCalls.TryGetValue(listener, out var call))
                    SceneCall(to, map.TryGetValue(call.Item1, out Object copy) ? copy : call.Item1, call.Item2);
        }

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType) &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false));

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var fields = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(IsSerialized));
                return s_Fields[type] = fields.ToArray();
            }
        }

        internal static int Running;

        internal static void Fill(Component component)
        {
            bool runtime = Running > 0 && s_Filling.Count == 0;
            s_Filling.Add(component);
            try
            {
                FillFields(component, component.gameObject, 0, !runtime);
            }
            finally
            {
                s_Filling.Remove(component);
            }
        }

        internal static void FillAsset(ScriptableObject asset) => FillFields(asset, null, 0);

        static void FillFields(object target, GameObject owner, int depth, bool references = true)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                object held = f.GetValue(target);
                // A scene sets the fields inside a [Serializable] instance its field's initialiser made as well.
                if (!ReferenceEquals(held, null) && references && depth < MaxDepth && IsDataClass(held.GetType())) FillFields(held, owner, depth + 1);
                if (!ReferenceEquals(held, null) || !references && typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                object value = Create(f.FieldType, f.Name, owner, depth, Fetches(target.GetType()).fromFields.TryGetValue(f, out var fetched) ? fetched : Type.EmptyTypes, OnlyCloned(f));
                if (value == null) continue;
                f.SetValue(target, value);
                Wire(target, f, value);
            }
        }

        static bool IsPrefabName(string fieldName)
        {
            string n = fieldName.TrimEnd('s');
            return n.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase) || n.EndsWith("Template", StringComparison.OrdinalIgnoreCase) ||
                fieldName.TrimStart('_').StartsWith("PRFB_", StringComparison.OrdinalIgnoreCase); // the prefab prefix: _pRFB_ElementDescriptionPanel
        }

        static string ObjectName(string fieldName)
        {
            string n = fieldName.TrimStart('_');
            if (n.StartsWith("m_")) n = n.Substring(2);
            return n.Length > 0 ? char.ToUpperInvariant(n[0]) + n.Substring(1) : fieldName;
        }

        static object Create(Type type, string fieldName, GameObject owner, int depth, Type[] fetched, bool prefab = false)
        {
            prefab |= IsPrefabName(fieldName);
            if (type == typeof(string)) return "";
            if (type == typeof(AnimationCurve)) return AnimationCurve.Linear(0f, 0f, 1f, 1f);
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if ((type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) && PrefabFileFor(fieldName, prefab) is GameObject file)
                return type == typeof(GameObject) ? file : file.GetComponent(type);
            if (type == typeof(GameObject))
                return owner == null ? null : Furnish(NewChild(fieldName, owner, false, prefab), null, fetched.SelectMany(t => Fetches(t).fromSelf.Prepend(t)));
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract) ConcreteComponent(type, ref type);
                if (owner == null || type.IsAbstract) return null;
                Component filling = s_Filling.LastOrDefault(type.IsInstanceOfType);
                if (filling != null) return filling;
                Component singleton = SingletonInstance(type);
                if (singleton != null) return singleton;
                Component elsewhere = prefab || HoldsItsOwn(type, owner) || OwnCamera(type, fieldName, owner) ? null : SceneObject(type, owner);
                if (elsewhere != null)
                {
                    // The scene's object also carries what the code fetches from this field (an AR camera's background).
                    foreach (Type wanted in fetched.Where(t => !t.IsAbstract && !t.IsInterface && elsewhere.GetComponent(t) == null))
                        elsewhere.gameObject.AddComponent(wanted);
                    return elsewhere;
                }
                Component held = prefab ? null : HeldUpTheLine(type, fieldName, owner, depth);
                if (held != null) return held;
                GameObject child = NewChild(fieldName, Gatherer(type, owner) ?? LabelledObject(fieldName, owner) ?? owner, owner.transform is RectTransform, prefab);
                return Furnish(child, type, Fetches(type).fromSelf.Concat(fetched)).GetComponent(type);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                Object asset = null;
                LoadAsset(type, fieldName, ref asset);
                if (asset != null) return asset;
                if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
                asset = (Object)Activator.CreateInstance(type, true);
                asset.name = ObjectName(fieldName);
                return asset;
            }
            if (IsDataClass(type) && depth < MaxDepth && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object instance = Activator.CreateInstance(type, true);
                FillFields(instance, owner, depth + 1);
                return instance;
            }
            return null;
        }

        static bool IsDataClass(Type type) => type.IsClass && !type.IsAbstract && type.IsSerializable && !typeof(IDictionary).IsAssignableFrom(type) &&
                                              !typeof(Object).IsAssignableFrom(type) && type != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type);

        // The prefab a scene's prefab field holds that the first commit lacks: the `.prefab` file under a Resources folder at
        // `<owner's type>/<field's object name>` (ScrollGridAdapter/CellPrefab), if there is one.
        static GameObject PrefabFileFor(string fieldName, bool prefab)
        {
            Component filling = s_Filling.LastOrDefault();
            if (filling == null || !prefab) return null;
            string path = filling.GetType().Name + "/" + ObjectName(fieldName);
            lock (s_NoPrefabFile)
            {
                if (s_NoPrefabFile.Contains(path)) return null;
                GameObject file = Resources.Load<GameObject>(path);
                if (file == null) s_NoPrefabFile.Add(path);
                return file;
            }
        }

        static readonly HashSet<string> s_NoPrefabFile = new HashSet<string>();

        static Component SingletonInstance(Type type)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            try
            {
                PropertyInfo p = type.GetProperty("Instance", flags);
                Component instance = null;
                if (p != null && type.IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0)
                    instance = p.GetValue(null) as Component;
                FieldInfo f = type.GetField("Instance", flags);
                if (f != null && type.IsAssignableFrom(f.FieldType)) instance = f.GetValue(null) as Component;
                // A singleton of a scene still loading (inactive, not awake yet) is found as well.
                if ((p != null || f != null) && instance == null) instance = Object.FindObjectOfType(type, true) as Component;
                return instance;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }

        // The one object of a project's type the scene already holds, not the owner's own or up its line (for a Camera or a
        // plug-in's component, the main camera's: its orbit controller), as a scene's reference to another of its objects;
        // a prefab (outside the scene) references none.
        static Component SceneObject(Type type, GameObject owner)
        {
            if (!owner.m_InScene) return null;
            bool plugin = type.Assembly.GetName().Name == "Plugins", projectType = IsProjectType(type);
            if (!projectType && !plugin && type != typeof(Camera)) return null;
            if (IsControl(type)) return null;   // a control (a project's button): each field its own
            var found = Object.FindObjectsOfType(type, true).Cast<Component>().Where(c => c.gameObject.m_InScene).ToArray();
            if (!projectType) found = found.Where(c => c.CompareTag("MainCamera")).ToArray();
            if (found.Length != 1) return null;
            bool sameLine = owner.transform.IsChildOf(found[0].transform);   // its own object or one up its line; one made further down its tree is the scene's one
            return sameLine ? null : found[0];
        }

        // A button, toggle, switch, slider, dropdown or input field, of Unity's or of the app's own control types
        // (JigToggleButtons, SwitchButton, SimpleToggleV2): always made in its owner's tree.
        static bool IsControl(Type type) => typeof(UI.Selectable).IsAssignableFrom(type) ||
            System.Text.RegularExpressions.Regex.IsMatch(type.Name, "(Button|Toggle|Switch|Slider|Dropdown|InputField)s?(V[0-9]+)?$");

        // Of the cameras a component holds in several fields (the main and the UI camera), the main camera is the one named so;
        // the others are its own.
        static bool OwnCamera(Type type, string fieldName, GameObject owner)
        {
            Component filling = s_Filling.LastOrDefault();
            return type == typeof(Camera) && filling != null && filling.gameObject == owner && fieldName.IndexOf("main", StringComparison.OrdinalIgnoreCase) < 0
                   && SerializedFields(filling.GetType()).Count(f => f.FieldType == type) > 1;
        }

        // A holder up the owner's line that declares a field named after the type (`public X X;`) holds the scene's
        // one X: a reference made before it gets that holder's object, made where the holder holds it.
        static Component HeldUpTheLine(Type type, string fieldName, GameObject owner, int depth)
        {
            if (ObjectName(fieldName) == type.Name) return null;
            foreach (Component holder in s_Filling.Where(h => h.gameObject != owner && owner.transform.IsChildOf(h.transform)).ToArray())
            {
                FieldInfo f = SerializedFields(holder.GetType()).FirstOrDefault(x => x.FieldType == type && ObjectName(x.Name) == type.Name);
                if (f == null || !ReferenceEquals(f.GetValue(holder), null)) continue;
                object value = Create(type, f.Name, holder.gameObject, depth, Fetches(holder.GetType()).fromFields.TryGetValue(f, out var fetched) ? fetched : Type.EmptyTypes);
                f.SetValue(holder, value);
                Wire(holder, f, value);
                return value as Component;
            }
            return null;
        }

        // A component holds its own objects of a project's type it holds in several fields (its tabs) or gathers from its children,
        // and its own group of the objects it holds (a switch group and its buttons).
        static bool HoldsItsOwn(Type type, GameObject owner)
        {
            Component filling = s_Filling.LastOrDefault();
            if (filling == null || filling.gameObject != owner || !IsProjectType(type)) return false;
            FieldInfo[] fields = SerializedFields(filling.GetType());
            return fields.Count(f => f.FieldType == type) > 1 || Gathers(filling.GetType(), type) ||
                   fields.Any(f => f.FieldType != type && typeof(Component).IsAssignableFrom(f.FieldType) && Gathers(type, f.FieldType));
        }

        // The object of another field of the component being filled whose project code gathers its children of this type
        // (GetComponentsInChildren<T>, a switch group and its buttons): the scene holds them there.
        static GameObject Gatherer(Type type, GameObject owner)
        {
            Component filling = s_Filling.LastOrDefault();
            if (filling == null || filling.gameObject != owner) return null;
            foreach (FieldInfo f in SerializedFields(filling.GetType()))
                if (f.GetValue(filling) is Component held && held != null && held.gameObject != owner && IsProjectType(held.GetType()) && Gathers(held.GetType(), type))
                    return held.gameObject;
            return null;
        }

        // The object of the component being filled that a label names (`_upgradeButtonLabel` its `_upgradeButton`, `_errorLabel`
        // its `_errorPanel`): the label sits inside it, shown and hidden with it.
        static GameObject LabelledObject(string fieldName, GameObject owner)
        {
            Component filling = s_Filling.LastOrDefault();
            if (filling == null || filling.gameObject != owner || !fieldName.EndsWith("Label")) return null;
            string named = fieldName.Substring(0, fieldName.Length - 5);
            foreach (FieldInfo f in SerializedFields(filling.GetType()).Where(f => f.Name == named && named.EndsWith("Button") || f.Name == named + "Panel"))
                if (f.GetValue(filling) is Object held && held != null)
                    return held is Component c ? c.gameObject : held as GameObject;
            return null;
        }

        // A type of the project's own code: neither the engine's nor a plug-in's.
        static bool IsProjectType(Type type) => type.Assembly != typeof(Object).Assembly && type.Assembly.GetName().Name != "Plugins";

        static bool Gathers(Type holder, Type type)
        {
            lock (s_Gathers)
            {
                if (s_Gathers.TryGetValue((holder, type), out bool cached)) return cached;
                bool gathers = false;
                foreach (MethodBase method in holder.GetMethods(AllDeclared).Where(m => !m.IsAbstract))
                {
                    byte[] il = method.GetMethodBody()?.GetILAsByteArray();
                    for (int i = 0; il != null && i + 5 <= il.Length && !gathers; i++)
                        gathers = Member(method, il, i) is MethodInfo call && call.IsGenericMethod && call.Name == "GetComponentsInChildren" &&
                                  call.GetGenericArguments()[0].IsAssignableFrom(type);
                    if (gathers) break;
                }
                return s_Gathers[(holder, type)] = gathers;
            }
        }

        static readonly Dictionary<(Type, Type), bool> s_Gathers = new Dictionary<(Type, Type), bool>();

        // A new object of the scene with its component and the components the code fetches from it; their Awake
        // runs once all are there.
        static GameObject Furnish(GameObject go, Type type, IEnumerable<Type> fetched)
        {
            bool active = go.m_ActiveSelf;
            go.m_ActiveSelf = false;
            if (type != null) go.AddComponent(type);
            foreach (Type wanted in fetched)
            {
                Type concrete = wanted;
                if (concrete.IsAbstract) ConcreteComponent(concrete, ref concrete);
                if (!concrete.IsAbstract && !concrete.IsInterface && go.GetComponent(wanted) == null) go.AddComponent(concrete);
            }
            go.SetActive(active && (type == null || !ShownByItself(type)));
            return go;
        }

        // A component whose own code shows its object (gameObject.SetActive(true)) is hidden in the scene until shown.
        static bool ShownByItself(Type type)
        {
            lock (s_Shown)
            {
                if (s_Shown.TryGetValue(type, out bool cached)) return cached;
                bool shown = false;
                foreach (MethodBase method in type.GetMethods(AllDeclared).Where(m => m.Name != "OnEnable" && m.Name != "Awake" && m.Name != "Start"))
                {
                    byte[] il = method.GetMethodBody()?.GetILAsByteArray();
                    for (int i = 0; il != null && i + 12 <= il.Length && !shown; i++)
                        shown = il[i] == 0x02 && Member(method, il, i + 1) is MethodInfo getter && getter.Name == "get_gameObject" &&
                                il[i + 6] == 0x17 && Member(method, il, i + 7) is MethodInfo set && set.Name == "SetActive";
                    if (shown) break;
                }
                return s_Shown[type] = shown;
            }
        }

        static readonly Dictionary<Type, bool> s_Shown = new Dictionary<Type, bool>();

        // The component types a component's code fetches (GetComponent<T>()) from its own object (the engine's and
        // plug-ins' types), and those any code fetches from the objects a field of the component holds (directly,
        // or from a copy made by Instantiate): a scene's objects carry them.
        static (Type[] fromSelf, Dictionary<FieldInfo, Type[]> fromFields) Fetches(Type type)
        {
            lock (s_Fetches)
            {
                if (s_Fetches.TryGetValue(type, out var cached)) return cached;
                if (s_FieldFetches == null)
                {
                    s_FieldFetches = new Dictionary<FieldInfo, HashSet<Type>>();
                    foreach (Type t in AppDomain.CurrentDomain.GetAssemblies().Where(ReferencesEngine).SelectMany(LoadableTypes))
                        foreach (MethodBase method in t.GetMethods(AllDeclared).Cast<MethodBase>().Concat(t.GetConstructors(AllDeclared)))
                            ScanForFetches(method, null, s_FieldFetches);
                    foreach (var (field, callee, index) in s_Passed)
                        foreach (Type fromCopy in FetchedFromParameterCopy(callee, index)) Add(s_FieldFetches, field, fromCopy);
                }
                var self = new HashSet<Type>();
                var fields = new Dictionary<FieldInfo, Type[]>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (Type declaring in new[] { t }.Concat(t.GetNestedTypes(BindingFlags.NonPublic)))
                        foreach (MethodBase method in declaring.GetMethods(AllDeclared).Cast<MethodBase>().Concat(declaring.GetConstructors(AllDeclared)))
                            ScanForFetches(method, self, null);
                    foreach (FieldInfo f in t.GetFields(AllDeclared))
                        if (s_FieldFetches.TryGetValue(f, out HashSet<Type> wanted)) fields[f] = wanted.ToArray();
                }
                return s_Fetches[type] = (self.ToArray(), fields);
            }
        }

        static bool ReferencesEngine(Assembly a) =>
            a.GetReferencedAssemblies().Any(r => r.Name == typeof(Object).Assembly.GetName().Name) && a.GetName().Name != "Plugins";

        static IEnumerable<Type> LoadableTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        const BindingFlags AllDeclared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, (Type[], Dictionary<FieldInfo, Type[]>)> s_Fetches = new Dictionary<Type, (Type[], Dictionary<FieldInfo, Type[]>)>();
        static Dictionary<FieldInfo, HashSet<Type>> s_FieldFetches;
        static readonly List<(FieldInfo, MethodBase, int)> s_Passed = new List<(FieldInfo, MethodBase, int)>();
        static readonly Dictionary<FieldInfo, (int all, int cloned)> s_Reads = new Dictionary<FieldInfo, (int, int)>();

        // Whether the code reads the field only as the original it hands to Instantiate (a tile the ribbon copies).
        static bool OnlyCloned(FieldInfo field)
        {
            lock (s_Fetches) return s_Reads.TryGetValue(field, out var reads) && reads.all == reads.cloned;
        }

        // Self fetches (ldarg.0 [ldfld <>4__this] [get_gameObject] GetComponent<T>) into `self`; fetches from a field's
        // object (ldfld F [?.] [get_gameObject] GetComponent<T>, or Instantiate(F...).GetComponent<T>) into `fields`.
        static void ScanForFetches(MethodBase method, HashSet<Type> self, Dictionary<FieldInfo, HashSet<Type>> fields)
        {
            byte[] il;
            try
            {
                il = method.GetMethodBody()?.GetILAsByteArray();
            }
            catch (Exception)
            {
                return;
            }
            if (il == null) return;
            for (int i = 0; i + 5 < il.Length; i++)
            {
                if (self != null && il[i] == 0x02) // ldarg.0
                {
                    int j = i + 1;
                    if (Member(method, il, j) is FieldInfo outer && outer.Name.EndsWith("__this")) j += 5;
                    if (Member(method, il, j) is MethodInfo getter && getter.Name == "get_gameObject") j += 5;
                    if (Fetched(method, il, j) is Type wanted && !IsProjectType(wanted))
                        self.Add(wanted);
                }
                // A field read through its property straight into Instantiate: the copy's fetches are the field's.
                if (fields != null && ReadThroughGetter(method, il, i) is FieldInfo read && typeof(Object).IsAssignableFrom(read.FieldType) &&
                    ArgumentOf(method, il, i + 5) is (MethodInfo copier, 0, int copied) && copier.Name == "Instantiate" && Fetched(method, il, copied) is Type fetchedFromCopy)
                    Add(fields, read, fetchedFromCopy);
                if (fields != null && il[i] == 0x7B && Member(method, il, i) is FieldInfo field && typeof(Object).IsAssignableFrom(field.FieldType))
                {
                    for (int k = i + 5; k < Math.Min(i + 45, il.Length - 5); k++)
                    {
                        if (Member(method, il, k) is MethodInfo make && make.Name == "Instantiate" && Fetched(method, il, k + 5) is Type made)
                        {
                            Add(fields, field, made);
                            break;
                        }
                        if (Member(method, il, k) is MethodInfo makeKept && makeKept.Name == "Instantiate" && StoredLocal(il, k + 5) is int local && !LaterArgument(method, il, i))
                        {
                            foreach (Type fromCopy in FetchedFromLocal(method, il, k + 5, local)) Add(fields, field, fromCopy);
                            break;
                        }
                    }
                    var argument = ArgumentOf(method, il, i + 5);
                    if (argument is (MethodBase callee, int index, _) && index >= 0 && callee.Module.Assembly != typeof(Object).Assembly)
                        s_Passed.Add((field, callee, index));
                    s_Reads.TryGetValue(field, out var reads);
                    bool cloned = argument is (MethodInfo { Name: "Instantiate" } clone, 0, _) && clone.Module.Assembly == typeof(Object).Assembly;
                    s_Reads[field] = (reads.all + 1, reads.cloned + (cloned ? 1 : 0));
                    for (int k = i + 5; k < Math.Min(i + 14, il.Length - 5); k++)
                    {
                        if (Member(method, il, k) is MethodInfo getter && getter.Name == "get_gameObject" && Fetched(method, il, k + 5) is Type viaObject)
                        {
                            Add(fields, field, viaObject);
                            break;
                        }
                        if (Fetched(method, il, k) is Type wanted)
                        {
                            Add(fields, field, wanted);
                            break;
                        }
                    }
                }
            }
        }

        // The field a property getter called at `at` returns as it is (get_X: ldarg.0 ldfld F ret), or null.
        static FieldInfo ReadThroughGetter(MethodBase method, byte[] il, int at)
        {
            if ((il[at] != 0x28 && il[at] != 0x6F) || !(Member(method, il, at) is MethodInfo getter) || !getter.IsSpecialName || !getter.Name.StartsWith("get_") ||
                getter.IsStatic || getter.GetParameters().Length > 0) return null;
            if (s_Getters.TryGetValue(getter, out FieldInfo known)) return known;
            byte[] body;
            try { body = getter.GetMethodBody()?.GetILAsByteArray(); } catch (Exception) { body = null; }
            return s_Getters[getter] = body != null && body.Length == 7 && body[0] == 0x02 && body[6] == 0x2A ? Member(getter, body, 1) as FieldInfo : null;
        }

        static readonly Dictionary<MethodInfo, FieldInfo> s_Getters = new Dictionary<MethodInfo, FieldInfo>();

        // Whether the field load at `at` follows another object field's load (ldfld G ldarg.0 ldfld F): F is then a later
        // argument (Instantiate's parent), not the original.
        static bool LaterArgument(MethodBase method, byte[] il, int at) =>
            at >= 6 && il[at - 1] == 0x02 && Member(method, il, at - 6) is FieldInfo before && typeof(Object).IsAssignableFrom(before.FieldType);

        // The local a stloc at `at` stores into, or null.
        static int? StoredLocal(byte[] il, int at) =>
            at >= il.Length ? null : il[at] >= 0x0A && il[at] <= 0x0D ? il[at] - 0x0A : il[at] == 0x13 && at + 1 < il.Length ? il[at + 1] : null;

        // The components fetched (ldloc L GetComponent<T>) from a local that holds an Instantiate copy.
        static IEnumerable<Type> FetchedFromLocal(MethodBase method, byte[] il, int from, int local)
        {
            for (int j = from; j + 6 < il.Length; j++)
            {
                int after = il[j] >= 0x06 && il[j] <= 0x09 && il[j] - 0x06 == local ? j + 1 : il[j] == 0x11 && il[j + 1] == local ? j + 2 : -1;
                if (after > 0 && Fetched(method, il, after) is Type wanted) yield return wanted;
            }
        }

        // The components fetched from the Instantiate copies a method makes of its parameter `index`, kept in a local or
        // a field (ldarg P ... Instantiate stloc L / stfld G).
        static IEnumerable<Type> FetchedFromParameterCopy(MethodBase method, int index)
        {
            byte[] il = method.GetMethodBody()?.GetILAsByteArray() ?? Array.Empty<byte>();
            int arg = index + (method.IsStatic ? 0 : 1);
            for (int i = 0; i + 1 < il.Length; i++)
            {
                int after = il[i] >= 0x02 && il[i] <= 0x05 && il[i] - 0x02 == arg ? i + 1 : il[i] == 0x0E && il[i + 1] == arg ? i + 2 : -1;
                if (after < 0 || !(ArgumentOf(method, il, after) is (MethodInfo make, 0, int end)) || make.Name != "Instantiate") continue;
                if (StoredLocal(il, end) is int local)
                    foreach (Type wanted in FetchedFromLocal(method, il, end, local)) yield return wanted;
                else if (il[end] == 0x7D && Member(method, il, end, true) is FieldInfo kept && s_FieldFetches.TryGetValue(kept, out HashSet<Type> fromField))
                    foreach (Type wanted in fromField) yield return wanted;
            }
        }

        static readonly Dictionary<short, OpCode> s_OpCodes = typeof(OpCodes).GetFields()
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        // The call that takes the value left on the stack just before `at`, and as which of its parameters (-1: its
        // `this`), with where the call ends; followed through the straight code after it, else null.
        static (MethodBase, int, int)? ArgumentOf(MethodBase method, byte[] il, int at)
        {
            for (int i = at, above = 0; i < Math.Min(at + 64, il.Length);)
            {
                if (!s_OpCodes.TryGetValue(il[i] == 0xFE && i + 1 < il.Length ? (short)(0xFE00 | il[i + 1]) : il[i], out var op)) return null;
                int operand = i + op.Size, next = operand + op.OperandType switch
                {
                    OperandType.InlineNone => 0,
                    OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                    OperandType.InlineVar => 2,
                    OperandType.InlineI8 or OperandType.InlineR => 8,
                    _ => 4,
                };
                int pops, pushes;
                if (op.FlowControl == FlowControl.Call && Member(method, il, i) is MethodBase callee)
                {
                    int count = callee.GetParameters().Length, self = callee.IsStatic || callee.IsConstructor ? 0 : 1;
                    if (count + self > above) return (callee, count - 1 - above, next);
                    pops = count + self;
                    pushes = callee is MethodInfo m && m.ReturnType == typeof(void) ? 0 : 1;
                }
                else if (op.FlowControl is FlowControl.Next or FlowControl.Meta && op.StackBehaviourPop != StackBehaviour.Varpop)
                {
                    pops = op.StackBehaviourPop == StackBehaviour.Pop0 ? 0 : op.StackBehaviourPop.ToString().Split('_').Length;
                    pushes = op.StackBehaviourPush == StackBehaviour.Push0 ? 0 : op.StackBehaviourPush.ToString().Split('_').Length;
                    if (pops > above) return null;
                }
                else return null;
                above += pushes - pops;
                i = next;
            }
            return null;
        }

        static void Add(Dictionary<FieldInfo, HashSet<Type>> fields, FieldInfo field, Type wanted)
        {
            if (!fields.TryGetValue(field, out HashSet<Type> set)) fields[field] = set = new HashSet<Type>();
            set.Add(wanted);
        }

        // T of a GetComponent<T>() call at `at`, or of a TryGetComponent<T>(out) after its ldloca.s, when T is a
        // component type other than Transform.
        static Type Fetched(MethodBase method, byte[] il, int at)
        {
            if (at + 2 < il.Length && il[at] == 0x12 && Member(method, il, at + 2) is MethodInfo tryGet && tryGet.Name == "TryGetComponent") at += 2;
            if (!(Member(method, il, at) is MethodInfo call) || !call.IsGenericMethod || (call.Name != "GetComponent" && call.Name != "GetComponentInChildren" && call.Name != "TryGetComponent")) return null;
            Type wanted = call.GetGenericArguments()[0];
            return typeof(Component).IsAssignableFrom(wanted) && wanted != typeof(Transform) ? wanted : null;
        }

        // The method or field a call/callvirt/newobj/ldfld (or a stfld) at `at` names, or null.
        static MemberInfo Member(MethodBase method, byte[] il, int at, bool store = false)
        {
            if (at < 0 || at + 5 > il.Length || (il[at] != 0x28 && il[at] != 0x6F && il[at] != 0x73 && il[at] != 0x7B && !(store && il[at] == 0x7D))) return null;
            try
            {
                Type declaring = method.DeclaringType;
                return method.Module.ResolveMember(BitConverter.ToInt32(il, at + 1),
                    declaring != null && declaring.IsGenericType ? declaring.GetGenericArguments() : null,
                    method.IsGenericMethod ? method.GetGenericArguments() : null);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        static GameObject NewChild(string fieldName, GameObject owner, bool rect, bool prefab = false)
        {
            string name = ObjectName(fieldName);
            if (prefab)
            {
                var asset = new GameObject(name, false, rect);
                asset.m_ActiveSelf = false;
                return asset;
            }
            var child = new GameObject(name, owner.m_InScene, rect);
            child.transform.SetParent(owner.transform, false);
            return child;
        }
    }
}
