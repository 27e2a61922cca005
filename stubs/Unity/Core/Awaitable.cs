// Stand-in for Unity's Awaitable: NextFrameAsync resumes the awaiting code on the frame loop, in the next frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Awaitable
    {
        static readonly List<(Awaitable awaitable, int frame)> s_NextFrame = new List<(Awaitable, int)>();
        static bool s_Hooked;

        readonly TaskCompletionSource<bool> m_Completion = new TaskCompletionSource<bool>();

        public bool IsCompleted => m_Completion.Task.IsCompleted;

        public TaskAwaiter GetAwaiter() => ((Task)m_Completion.Task).GetAwaiter();

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            if (!s_Hooked)
            {
                PlayerLoop.AfterUpdate += ResumeWaiting;
                s_Hooked = true;
            }
            var awaitable = new Awaitable();
            lock (s_NextFrame) s_NextFrame.Add((awaitable, Time.frameCount));
            if (cancellationToken.CanBeCanceled)
                cancellationToken.Register(() => awaitable.m_Completion.TrySetCanceled());
            return awaitable;
        }

        static void ResumeWaiting()
        {
            List<Awaitable> due = new List<Awaitable>();
            lock (s_NextFrame)
            {
                foreach (var entry in s_NextFrame)
                    if (entry.frame < Time.frameCount) due.Add(entry.awaitable);
                s_NextFrame.RemoveAll(e => e.frame < Time.frameCount);
            }
            foreach (Awaitable awaitable in due) awaitable.m_Completion.TrySetResult(true);
        }
    }
}
