using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.Analytics
{
    // Named stopwatches (JigTimer) of the user's activities (the session, editing or viewing a jig...), on the app's clock.
    public class ActivityTimerManager
    {
        public static ActivityTimerManager Instance { get; } = new ActivityTimerManager();

        public Dictionary<string, JigTimer> Timers { get; } = new Dictionary<string, JigTimer>();

        public static JigTimer CreateTimer(string name)
        {
            if (!Instance.Timers.TryGetValue(name, out var timer))
            {
                timer = new JigTimer();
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
