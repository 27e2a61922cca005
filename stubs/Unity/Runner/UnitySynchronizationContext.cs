// The main thread's SynchronizationContext, as Unity installs one: code that resumes after an `await` begun on
// the thread that runs frames is posted here (from any thread) and runs on that thread in the frame loop, each
// frame after Update, what was posted before the frame's turn came; an exception is logged, as Unity does.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        static readonly UnitySynchronizationContext s_Main = new UnitySynchronizationContext();
        static readonly List<(SendOrPostCallback callback, object state)> s_Posted = new List<(SendOrPostCallback, object)>();
        static bool s_Hooked;

        // Installs the context on the calling thread, the one that runs frames.
        internal static void Install()
        {
            if (!s_Hooked)
            {
                PlayerLoop.AfterUpdate += RunPosted;
                s_Hooked = true;
            }
            if (Current != s_Main) SetSynchronizationContext(s_Main);
        }

        // What the last run left posted goes with its scene.
        internal static void Clear()
        {
            lock (s_Posted) s_Posted.Clear();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (s_Posted) s_Posted.Add((d, state));
        }

        public override SynchronizationContext CreateCopy() => this;

        static void RunPosted()
        {
            (SendOrPostCallback callback, object state)[] due;
            lock (s_Posted)
            {
                due = s_Posted.ToArray();
                s_Posted.Clear();
            }
            foreach (var (callback, state) in due)
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
