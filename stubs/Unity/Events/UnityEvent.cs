// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvents whose runtime listeners are called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_Listeners = new List<Delegate>();
        // The states set for the listeners a scene would wire in the inspector (scenes are not loaded, so none is called).
        [NonSerialized] Dictionary<int, UnityEventCallState> m_PersistentStates;

        protected void Add(Delegate listener)
        {
            if (listener != null) Listeners.Add(listener);
        }

        protected void Remove(Delegate listener) => Listeners.Remove(listener);

        public void RemoveAllListeners() => Listeners.Clear();

        public int GetPersistentEventCount() => 0;

        public void SetPersistentListenerState(int index, UnityEventCallState state) =>
            (m_PersistentStates ??= new Dictionary<int, UnityEventCallState>())[index] = state;

        public UnityEventCallState GetPersistentListenerState(int index) =>
            m_PersistentStates != null && m_PersistentStates.TryGetValue(index, out UnityEventCallState state) ? state : UnityEventCallState.RuntimeOnly;

        internal List<Delegate> Listeners => m_Listeners ??= new List<Delegate>();

        protected void Call(Action<Delegate> invoke)
        {
            foreach (Delegate listener in Listeners.ToArray()) invoke(listener);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Call(d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Call(d => ((UnityAction<T0>)d)(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Call(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => Call(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
    }
}
