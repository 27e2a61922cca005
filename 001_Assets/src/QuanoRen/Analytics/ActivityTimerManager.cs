using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.Analytics
{
    // Named stopwatches of the user's activities (the session, editing or viewing a jig...), on the app's clock.
    public class ActivityTimerManager
    {
        // One activity's stopwatch: the time run so far, counting the running stretch.
        public class ActivityTimer
        {
            private float _ellapsedBeforeStart;
            private float _startedAt;

            public bool IsRunning { get; private set; }

            public TimeSpan TotalEllapsedTime =>
                TimeSpan.FromSeconds(_ellapsedBeforeStart + (IsRunning ? Time.realtimeSinceStartup - _startedAt : 0f));

            public void Start()
            {
                if (IsRunning)
                {
                    return;
                }

                _startedAt = Time.realtimeSinceStartup;
                IsRunning = true;
            }

            public void Stop()
            {
                if (!IsRunning)
                {
                    return;
                }

                _ellapsedBeforeStart += Time.realtimeSinceStartup - _startedAt;
                IsRunning = false;
            }

            public void Reset()
            {
                _ellapsedBeforeStart = 0f;
                _startedAt = Time.realtimeSinceStartup;
            }
        }

        public static ActivityTimerManager Instance { get; } = new ActivityTimerManager();

        public Dictionary<string, ActivityTimer> Timers { get; } = new Dictionary<string, ActivityTimer>();

        public static ActivityTimer CreateTimer(string name)
        {
            if (!Instance.Timers.TryGetValue(name, out var timer))
            {
                timer = new ActivityTimer();
                Instance.Timers[name] = timer;
            }

            return timer;
        }

        // Starts the named timer, creating it if need be; a running timer keeps running.
        public static void StartTimer(string name)
        {
            CreateTimer(name).Start();
        }

        public static void StopTimer(string name)
        {
            if (Instance.Timers.TryGetValue(name, out var timer))
            {
                timer.Stop();
            }
        }

        public static void ResetTimer(string name)
        {
            if (Instance.Timers.TryGetValue(name, out var timer))
            {
                timer.Reset();
            }
        }

        public static void RemoveTimer(string name)
        {
            Instance.Timers.Remove(name);
        }

        public static void ResetAllTimers()
        {
            foreach (var timer in Instance.Timers.Values)
            {
                timer.Reset();
            }
        }

        public static void StartAllTimers()
        {
            foreach (var timer in Instance.Timers.Values)
            {
                timer.Start();
            }
        }
    }
}
