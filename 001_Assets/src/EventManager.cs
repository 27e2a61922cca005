using System;
using System.Collections.Generic;

// The app's event bus: listeners of an event receive its sender and data when it is triggered.
// An event is named by an Events value or by a string; Events.X and "X" are the same event.
public static class EventManager
{
    private static readonly Dictionary<string, List<Action<object, object>>> _listeners = new Dictionary<string, List<Action<object, object>>>();

    public static void StartListening(Events eventName, Action<object, object> listener)
    {
        StartListening(eventName.ToString(), listener);
    }

    public static void StartListening(string eventName, Action<object, object> listener)
    {
        if (!_listeners.TryGetValue(eventName, out var listeners))
        {
            listeners = new List<Action<object, object>>();
            _listeners[eventName] = listeners;
        }

        listeners.Add(listener);
    }

    public static void StopListening(Events eventName, Action<object, object> listener)
    {
        StopListening(eventName.ToString(), listener);
    }

    public static void StopListening(string eventName, Action<object, object> listener)
    {
        if (_listeners.TryGetValue(eventName, out var listeners))
        {
            listeners.Remove(listener);
        }
    }

    public static void TriggerEvent(Events eventName, object sender = null, object data = null)
    {
        TriggerEvent(eventName.ToString(), sender, data);
    }

    public static void TriggerEvent(string eventName, object sender = null, object data = null)
    {
        if (!_listeners.TryGetValue(eventName, out var listeners))
        {
            return;
        }

        foreach (var listener in listeners.ToArray())
        {
            listener(sender, data);
        }
    }
}
