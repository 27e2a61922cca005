using System;
using System.Collections.Generic;

// The app's event bus: listeners of an event receive its sender and data when it is triggered.
public static class EventManager
{
    private static readonly Dictionary<Events, List<Action<object, object>>> _listeners = new Dictionary<Events, List<Action<object, object>>>();

    public static void StartListening(Events eventName, Action<object, object> listener)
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
        if (_listeners.TryGetValue(eventName, out var listeners))
        {
            listeners.Remove(listener);
        }
    }

    public static void TriggerEvent(Events eventName, object sender = null, object data = null)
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
