/*
 * Logs Jig errors to Unity as "Jig: [type] - error", and can expose a per-thread grouping key only
 * while Debug.LogError runs, so that log handlers running inside that call can group by it.
 */
using UnityEngine;

public static class JLogger
{
    [System.ThreadStaticAttribute]
    static string _pendingGroupingKey;

    internal static string PendingGroupingKey => _pendingGroupingKey;

    internal static string ConsumePendingGroupingKey()
    {
        string key = _pendingGroupingKey;
        _pendingGroupingKey = null;
        return key;
    }
    public static void LogError(JigErrorType type, string error, Object context = null, string groupingKey = null)
    {
        string message = $"Jig: [{type}] - {error}";
        if (string.IsNullOrEmpty(groupingKey))
        {
            Debug.LogError(message, context);
            return;
        }

        // The finally block clears the key even if a handler throws, so later logs on this thread
        // see no key.
        _pendingGroupingKey = groupingKey;
        try
        {
            Debug.LogError(message, context);
        }
        finally
        {
            _pendingGroupingKey = null;
        }
    }
}
