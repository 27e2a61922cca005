// Stand-in for UnityEngine.GameObject: a tree of objects with names, tags, active state and components.
// Objects made with `new GameObject` are in the scene; prefabs (see SerializedFieldFiller) are not.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_InScene;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool inScene, bool rectTransform = false)
        {
            this.name = name;
            m_InScene = inScene;
            m_Transform = rectTransform ? new RectTransform() : new Transform();
            m_Transform.Attach(this);
            m_Components.Add(m_Transform);
            if (inScene) Scene.Roots.Add(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_InScene && !m_Destroyed && IsActiveUpward();
        public SceneManagement.Scene scene => default;

        internal bool IsActiveUpward()
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
                if (!t.gameObject.m_ActiveSelf) return false;
            return true;
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = PlayerLoop.ActiveStates(this);
            m_ActiveSelf = value;
            PlayerLoop.ApplyActiveChanges(this, before);
        }

        internal void ReplaceTransform(Transform t)
        {
            m_Components[m_Components.IndexOf(m_Transform)] = t;
            m_Transform = t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                rt.CopyFrom(m_Transform);
                rt.Attach(this);
                ReplaceTransform(rt);
                return rt;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && !needed.IsAbstract && GetComponent(needed) == null) AddComponent(needed);
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            m_Components.Add(component);
            SerializedFieldFiller.Fill(component);
            PlayerLoop.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && c.IsAlive) return c;
            return null;
        }

        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => c.GetType().Name == type && c.IsAlive);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => m_Components.Where(c => c is T && c.IsAlive).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => type.IsInstanceOfType(c) && c.IsAlive).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.m_Components).FirstOrDefault(c => type.IsInstanceOfType(c) && c.IsAlive);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.m_Components).Where(c => c is T && c.IsAlive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.m_Components).Where(c => type.IsInstanceOfType(c) && c.IsAlive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) =>
            SelfAndAncestors(false).SelectMany(g => g.m_Components).FirstOrDefault(c => type.IsInstanceOfType(c) && c.IsAlive);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) =>
            SelfAndAncestors(includeInactive).SelectMany(g => g.m_Components).Where(c => c is T && c.IsAlive).Cast<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy && m_InScene) yield break;
            yield return this;
            foreach (Transform child in m_Transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.SelfAndDescendants(includeInactive))
                    yield return g;
        }

        IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy || !m_InScene) yield return t.gameObject;
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb) PlayerLoop.InvokeMessage(mb, methodName, value);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject g in SelfAndDescendants(false)) g.SendMessage(methodName, parameter, options);
        }

        // A new object with the primitive's mesh, a renderer and a collider, as Unity's menu makes it.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Create(type);
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad) go.AddComponent<MeshCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject root in Scene.Roots.ToArray())
            {
                if (!root.activeInHierarchy) continue;
                GameObject found = FindIn(root, name);
                if (found != null) return found;
            }
            return null;
        }

        internal static GameObject FindIn(GameObject root, string nameOrPath)
        {
            string trimmed = nameOrPath.TrimStart('/');
            if (trimmed.Contains('/'))
            {
                int slash = trimmed.IndexOf('/');
                string head = trimmed.Substring(0, slash);
                foreach (GameObject g in root.SelfAndDescendants(false))
                {
                    if (g.name != head) continue;
                    GameObject found = ActiveAt(g.transform, trimmed.Substring(slash + 1).Split('/'), 0);
                    if (found != null) return found;
                }
                return null;
            }
            return root.SelfAndDescendants(false).FirstOrDefault(g => g.name == trimmed);
        }

        // The active object at the path under `t`, through whichever of same-named siblings (a list's cells) leads to one.
        static GameObject ActiveAt(Transform t, string[] path, int i)
        {
            if (i == path.Length) return t.gameObject.activeInHierarchy ? t.gameObject : null;
            foreach (Transform child in t)
                if (child.name == path[i] && ActiveAt(child, path, i + 1) is GameObject found) return found;
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Scene.Roots.ToArray().SelectMany(r => r.SelfAndDescendants(false)).Where(g => g.tag == tag).ToArray();

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            PlayerLoop.DestroyTree(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    // The objects of the one scene, in creation order.
    internal static class Scene
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
        public bool isLoaded => true;
        public int buildIndex => 0;
        public GameObject[] GetRootGameObjects() => UnityEngine.Scene.Roots.Where(g => !g.m_Destroyed).ToArray();
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
