/*
 * Decides whether Unity logs, exceptions and breadcrumbs reach Sentry. Non-error log types always
 * pass. Each error is hashed into an int key from its log or exception type, a grouping message
 * and its stack trace. An event passes only when its key's hourly send budget and the shared
 * minute and hour budgets all have room. Breadcrumbs use a separate key table with per-key budgets
 * only. All mutable state is touched under one lock.
 */
using System;
using System.Collections.Generic;
using Sentry.Unity;
using UnityEngine;

// Bounds what Jig sends to Sentry, and how often.
//
// Each error is limited to a number of sends per window, and all events together are limited
// per minute and per hour.
public sealed class JigSentryThrottler : IThrottler
{
    /// <summary>
    /// These limits are shared by every error event key. With 30 events accepted in the current
    /// minute, the 31st is refused, even for a key never seen before.
    /// </summary>
    public const int MAX_EVENTS_PER_MINUTE = 30;
    public const int MAX_EVENTS_PER_HOUR = 100;

    /// <summary>
    /// The send limit applies per key, per ErrorWindow. Only 200 keys are remembered, and an
    /// evicted key that returns starts with a fresh budget.
    /// </summary>
    public const int MAX_SENDS_PER_ERROR = 10;
    public const int MAX_TRACKED_ERRORS = 200;

    public static readonly TimeSpan ErrorWindow = TimeSpan.FromHours(1);

    readonly string[] _groupedMessagePrefixes;
    readonly Func<DateTime> _utcNow;

    readonly object _lock = new object();
    readonly RepeatGate _events = new RepeatGate();
    readonly RepeatGate _breadcrumbs = new RepeatGate();
    readonly Budget _minuteBudget = new Budget(TimeSpan.FromMinutes(1), MAX_EVENTS_PER_MINUTE);
    readonly Budget _hourBudget = new Budget(TimeSpan.FromHours(1), MAX_EVENTS_PER_HOUR);

    public JigSentryThrottler(string[] groupedMessagePrefixes, Func<DateTime> utcNow = null)
    {
        _groupedMessagePrefixes = groupedMessagePrefixes;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public bool ShouldCaptureEvent(string message, string stackTrace, LogType logType)
    {
        // Warnings and plain logs skip every budget and add no entry to the key table.
        if (!IsErrorLogType(logType))
        {
            return true;
        }

        lock (_lock)
        {
            return TrySendEvent(KeyOf(logType, message, stackTrace));
        }
    }

    public bool ShouldCaptureException(Exception exception)
    {
        if (exception == null)
        {
            return true;
        }

        lock (_lock)
        {
            int key = HashCode.Combine(exception.GetType(), MatchedMessage(exception.Message), exception.StackTrace);
            return TrySendEvent(key);
        }
    }

    public bool ShouldCaptureBreadcrumb(string message, LogType logType)
    {
        if (!IsErrorLogType(logType))
        {
            return true;
        }

        lock (_lock)
        {
            // Breadcrumbs have their own key table and per-key budgets, and they never consume the
            // minute or hour budgets.
            Budget sends = _breadcrumbs.Touch(KeyOf(logType, message, null));
            if (!sends.HasRoom(_utcNow()))
            {
                return false;
            }

            sends.Take();
            return true;
        }
    }

    public bool ShouldCaptureStructuredLog(string message, LogType logType)
    {
        return true;
    }

    bool TrySendEvent(int key)
    {
        DateTime now = _utcNow();
        Budget sends = _events.Touch(key);
        // The per-key check runs first, and nothing is charged unless the global check also
        // succeeds. A refusal by the minute or hour budget therefore leaves the key's sends
        // unspent.
        if (!sends.HasRoom(now) || !TryTakeBudget(now))
        {
            return false;
        }

        sends.Take();
        return true;
    }

    bool TryTakeBudget(DateTime now)
    {
        // Both budgets are checked before either is taken, so a full hour budget does not use up a
        // minute slot.
        if (!_minuteBudget.HasRoom(now) || !_hourBudget.HasRoom(now))
        {
            return false;
        }

        _minuteBudget.Take();
        _hourBudget.Take();
        return true;
    }

    static bool IsErrorLogType(LogType logType)
    {
        return logType == LogType.Error
            || logType == LogType.Assert
            || logType == LogType.Exception;
    }

    int KeyOf(LogType logType, string message, string stackTrace)
    {
        return HashCode.Combine((int)logType, MatchedMessage(message), stackTrace);
    }

    // A pending grouping key wins; otherwise messages sharing a configured prefix group together.
    string MatchedMessage(string message)
    {
        // JLogger.LogError sets this key only while it is inside Debug.LogError on this thread.
        // When set, the key replaces the message and no prefix check runs.
        string pendingGroupingKey = JLogger.PendingGroupingKey;
        if (pendingGroupingKey != null)
        {
            return pendingGroupingKey;
        }

        if (message == null)
        {
            return null;
        }

        // The first matching prefix in array order wins. For example, with the prefix "Timeout:",
        // both "Timeout: a" and "Timeout: b" map to one key.
        foreach (string prefix in _groupedMessagePrefixes)
        {
            if (message.StartsWith(prefix, StringComparison.Ordinal))
            {
                return prefix;
            }
        }

        return message;
    }

    // Counts accepted sends rather than occurrences.
    sealed class RepeatGate
    {
        // A dictionary beside a LinkedList keeps Touch O(1). A linked Node is held rather than a
        // list index so that a recency move locates the node in O(1) instead of walking to it.
        readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
        readonly LinkedList<int> _recentlySeen = new LinkedList<int>();

        public Budget Touch(int key)
        {
            if (_entries.TryGetValue(key, out Entry existing))
            {
                // A hit moves the key to the tail, which leaves the least recently touched key at
                // the head.
                _recentlySeen.Remove(existing.Node);
                _recentlySeen.AddLast(existing.Node);
                return existing.Sends;
            }

            // At 200 keys the head is evicted along with its Budget, so that error's send count
            // restarts if it reappears.
            if (_entries.Count >= MAX_TRACKED_ERRORS)
            {
                LinkedListNode<int> oldest = _recentlySeen.First;
                _entries.Remove(oldest.Value);
                _recentlySeen.RemoveFirst();
            }

            Entry entry = new Entry { Node = _recentlySeen.AddLast(key) };
            _entries[key] = entry;
            return entry.Sends;
        }

        sealed class Entry
        {
            public LinkedListNode<int> Node;
            public readonly Budget Sends = new Budget(ErrorWindow, MAX_SENDS_PER_ERROR);
        }
    }

    sealed class Budget
    {
        readonly TimeSpan _length;
        readonly int _max;
        int _count;
        DateTime _windowStart = DateTime.MinValue;

        public Budget(TimeSpan length, int max)
        {
            _length = length;
            _max = max;
        }

        public bool HasRoom(DateTime now)
        {
            // The window is fixed and opens lazily. With a one-minute length, a check at 0s opens
            // it, a check at 59s counts against it, and a check at 60s resets the count.
            if (now - _windowStart >= _length)
            {
                _windowStart = now;
                _count = 0;
            }

            return _count < _max;
        }

        /// <summary>
        /// Take does not check the limit, so callers call HasRoom with the current time first.
        /// </summary>
        public void Take()
        {
            _count++;
        }
    }
}
