// Instantiate: a deep clone of an object, its components' serialized fields and its children. References
// inside the cloned tree point at the copies; references outside it stay. The copy of a prefab is active.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject source, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            bool inScene = parent == null || parent.gameObject.m_InScene;
            GameObject root = CopyObjects(source, inScene, map);
            root.name = source.name + "(Clone)";
            root.m_ActiveSelf = !source.m_InScene || source.m_ActiveSelf;
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, map, 0);
            var none = new Dictionary<MonoBehaviour, bool>();
            if (parent != null)
            {
                bool active = root.m_ActiveSelf;
                root.m_ActiveSelf = false;
                root.transform.SetParent(parent, worldPositionStays);
                root.m_ActiveSelf = active;
            }
            foreach (GameObject go in root.SelfAndDescendants())
                foreach (Component c in go.m_Components)
                    if (c is MonoBehaviour mb) PlayerLoop.Register(mb);
            PlayerLoop.ApplyActiveChanges(root, none);
            return root;
        }

        static GameObject CopyObjects(GameObject source, bool inScene, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, inScene, source.transform is RectTransform)
            {
                tag = source.tag,
                layer = source.layer,
                m_ActiveSelf = source.m_ActiveSelf,
            };
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr)
            {
                cr.anchorMin = sr.anchorMin;
                cr.anchorMax = sr.anchorMax;
                cr.pivot = sr.pivot;
                cr.sizeDelta = sr.sizeDelta;
            }
            map[st] = ct;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || !c.IsAlive) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.Attach(copy);
                copy.m_Components.Add(cc);
                if (c is Behaviour b && !b.enabled) ((Behaviour)cc).SetEnabledSilently(false);
                map[c] = cc;
            }
            foreach (Transform child in st.Children)
            {
                if (!child.IsAlive) continue;
                GameObject childCopy = CopyObjects(child.gameObject, inScene, map);
                if (inScene) Scene.Roots.Remove(childCopy);
                childCopy.transform.AttachParent(ct);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in ClonedFields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
        }

        // The serialized fields, with those of the stand-in's own UI components (a Text's text, an Image's colour...).
        static FieldInfo[] ClonedFields(Type type)
        {
            FieldInfo[] fields = SerializedFieldFiller.SerializedFields(type);
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                if (t.Assembly == typeof(Object).Assembly)
                    fields = fields.Concat(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(SerializedFieldFiller.IsSerialized)).ToArray();
            return fields;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth));
                return list;
            }
            if (type.IsClass && type.IsSerializable && depth < 10 && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map, depth + 1);
                if (value is Events.UnityEventBase e) SerializedFieldFiller.CopySceneCalls(e, (Events.UnityEventBase)copy, map);
                return copy;
            }
            return value;
        }
    }
}
