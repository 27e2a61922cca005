// Stand-in for UnityEditor.Events.UnityEventTools: the inspector's calls (persistent listeners) that a scene holds,
// set by the app's start as the scene would. Instantiate gives a copy's event the same call on the copied target,
// as Unity remaps a prefab's persistent calls.
using System;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) =>
            Persistent(unityEvent, call, target => Delegate.CreateDelegate(typeof(UnityAction), target, call.Method));

        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) =>
            Persistent(unityEvent, call, target => Delegate.CreateDelegate(typeof(UnityAction<T0>), target, call.Method));

        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => WithArgument(unityEvent, call, argument);
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => WithArgument(unityEvent, call, argument);
        public static void AddStringPersistentListener(UnityEventBase unityEvent, UnityAction<string> call, string argument) => WithArgument(unityEvent, call, argument);

        // A call with no argument, whatever the event hands on (a slider's, an input field's onSelect calling a handler of none).
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) =>
            Persistent(unityEvent, call, target => Ignoring(unityEvent, (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), target, call.Method)));

        // A call with the argument set in the inspector, whatever the event hands on.
        static void WithArgument<T>(UnityEventBase unityEvent, UnityAction<T> call, T argument) =>
            Persistent(unityEvent, call, target =>
            {
                var bound = (UnityAction<T>)Delegate.CreateDelegate(typeof(UnityAction<T>), target, call.Method);
                return Ignoring(unityEvent, () => bound(argument));
            });

        // The listener of the event's own type that makes the call, leaving aside what the event hands on.
        static Delegate Ignoring(UnityEventBase unityEvent, UnityAction call) => unityEvent switch
        {
            UnityEvent _ => call,
            UnityEvent<bool> _ => (UnityAction<bool>)(_ => call()),
            UnityEvent<int> _ => (UnityAction<int>)(_ => call()),
            UnityEvent<float> _ => (UnityAction<float>)(_ => call()),
            UnityEvent<string> _ => (UnityAction<string>)(_ => call()),
            _ => throw new ArgumentException("No call for " + unityEvent.GetType().Name),
        };

        static void Persistent(UnityEventBase unityEvent, Delegate call, Func<Object, Delegate> on)
        {
            if (!(call.Target is Object target)) throw new ArgumentException("A persistent call targets an object: " + call.Method.Name);
            SerializedFieldFiller.SceneCall(unityEvent, target, on);
        }
    }
}
