// The stand-in's frame loop: MonoBehaviour messages in Unity's order (Awake and OnEnable when a component is
// added to an active object, Start before its first Update, Update, coroutines, LateUpdate, end of frame,
// OnDisable/OnDestroy), Invoke timers and destruction at the end of the frame. An exception in a message is
// logged, as Unity does, and the loop goes on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();
        static readonly List<Invocation> s_Invokes = new List<Invocation>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        // Called once a frame after Update, before coroutines resume (the UI Toolkit scheduler hangs here).
        internal static event Action AfterUpdate;

        sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        // True once the first frame runs: the scene has loaded.
        internal static bool Playing;

        internal static void RunFrame()
        {
            Playing = true;
            Time.Advance();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.IsAlive || mb.m_Started || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                object result = Send(mb, "Start");
                if (result is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.IsAlive && mb.m_Started && mb.isActiveAndEnabled) Send(mb, "FixedUpdate");
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.IsAlive && mb.m_Started && mb.isActiveAndEnabled) Send(mb, "Update");
            RunInvokes();
            AfterUpdate?.Invoke();
            Coroutines.Resume(endOfFrame: false);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.IsAlive && mb.m_Started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            Coroutines.Resume(endOfFrame: true);
            RunDestroys();
        }

        internal static void Clear()
        {
            Playing = false;
            s_PendingDestroy.Clear();
            s_Invokes.Clear();
            s_Behaviours.Clear();
            Coroutines.Clear();
        }

        internal static void SendToAll(string message, object argument = null)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.IsAlive) InvokeMessage(mb, message, argument);
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                        .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
                return s_Methods[(type, name)] = found;
            }
        }

        static object Send(MonoBehaviour mb, string message) => InvokeMessage(mb, message, null);

        internal static object InvokeMessage(MonoBehaviour mb, string message, object argument)
        {
            MethodInfo method = FindMethod(mb.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, method.GetParameters().Length == 0 ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, mb);
                return null;
            }
        }

        internal static void InvokeAssetMessage(ScriptableObject asset, string message)
        {
            MethodInfo method = FindMethod(asset.GetType(), message);
            try
            {
                if (method != null && method.GetParameters().Length == 0) method.Invoke(asset, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, asset);
            }
        }

        internal static void Register(MonoBehaviour mb) => s_Behaviours.Add(mb);

        internal static void OnComponentAdded(Component component)
        {
            if (!(component is MonoBehaviour mb)) return;
            s_Behaviours.Add(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            mb.m_Awoken = true;
            Send(mb, "Awake");
            if (mb.IsAlive && mb.isActiveAndEnabled) Send(mb, "OnEnable");
        }

        internal static void OnEnabledChanged(Behaviour behaviour, bool before)
        {
            if (!(behaviour is MonoBehaviour mb)) return;
            bool now = mb.isActiveAndEnabled;
            if (now && !before) Send(mb, "OnEnable");
            else if (before && !now) Send(mb, "OnDisable");
        }

        internal static Dictionary<MonoBehaviour, bool> ActiveStates(GameObject root)
        {
            var states = new Dictionary<MonoBehaviour, bool>();
            foreach (GameObject go in root.SelfAndDescendants())
                foreach (Component c in go.m_Components)
                    if (c is MonoBehaviour mb) states[mb] = mb.isActiveAndEnabled;
            return states;
        }

        internal static void ApplyActiveChanges(GameObject root, Dictionary<MonoBehaviour, bool> before)
        {
            foreach (GameObject go in root.SelfAndDescendants().ToArray())
            {
                bool active = go.activeInHierarchy;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || !mb.IsAlive) continue;
                    if (active && !mb.m_Awoken)
                    {
                        mb.m_Awoken = true;
                        Send(mb, "Awake");
                    }
                    bool was = before.TryGetValue(mb, out bool b) && b;
                    bool now = mb.isActiveAndEnabled;
                    if (now && !was) Send(mb, "OnEnable");
                    else if (was && !now)
                    {
                        Send(mb, "OnDisable");
                        if (!active) mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void SetInScene(GameObject root, bool inScene)
        {
            foreach (GameObject go in root.SelfAndDescendants()) go.m_InScene = inScene;
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (!s_PendingDestroy.Any(p => ReferenceEquals(p.obj, obj))) s_PendingDestroy.Add((obj, Time.time + delay));
        }

        static void RunDestroys()
        {
            foreach (var pending in s_PendingDestroy.ToArray())
            {
                if (pending.time > Time.time + 1e-4f) continue;
                s_PendingDestroy.Remove(pending);
                if (pending.obj.IsAlive) pending.obj.DestroyNow();
            }
        }

        internal static void DestroyTree(GameObject root)
        {
            GameObject[] all = root.SelfAndDescendants().ToArray();
            var behaviours = all.SelectMany(g => g.m_Components).OfType<MonoBehaviour>().Where(m => m.IsAlive).ToArray();
            foreach (MonoBehaviour mb in behaviours)
                if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
            foreach (MonoBehaviour mb in behaviours)
                if (mb.m_Awoken) Send(mb, "OnDestroy");
            Transform parent = root.transform.parent;
            if (parent != null) parent.Children.Remove(root.transform);
            else Scene.Roots.Remove(root);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components)
                {
                    if (c is MonoBehaviour mb) Forget(mb);
                    c.m_Destroyed = true;
                }
                go.m_Destroyed = true;
            }
        }

        internal static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                if (mb.m_Awoken) Send(mb, "OnDestroy");
                Forget(mb);
            }
            component.gameObject?.m_Components.Remove(component);
            component.m_Destroyed = true;
        }

        static void Forget(MonoBehaviour mb)
        {
            mb.StopAllCoroutines();
            CancelInvoke(mb, null);
            s_Behaviours.Remove(mb);
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float time, float repeat) =>
            s_Invokes.Add(new Invocation { Target = target, Method = method, Due = Time.time + time, Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_Invokes.RemoveAll(i => i.Target == target && (method == null || i.Method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method) =>
            s_Invokes.Any(i => i.Target == target && (method == null || i.Method == method));

        static void RunInvokes()
        {
            foreach (Invocation inv in s_Invokes.ToArray())
            {
                if (inv.Due > Time.time + 1e-4f || !s_Invokes.Contains(inv)) continue;
                if (inv.Repeat > 0f) inv.Due += inv.Repeat;
                else s_Invokes.Remove(inv);
                if (inv.Target.IsAlive && inv.Target.gameObject.activeInHierarchy) InvokeMessage(inv.Target, inv.Method, null);
            }
        }
    }
}
