// Stand-in for Unity's coroutines and yield instructions: `yield return null` waits a frame, WaitForSeconds
// counts scaled time, WaitUntil/WaitWhile poll each frame, WaitForEndOfFrame resumes at the frame's end,
// a nested IEnumerator runs in place and a yielded Coroutine is waited for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal IEnumerator Root;
        internal string MethodName;
        internal object Waiting;
        internal int YieldFrame;
        internal float ResumeTime;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil;
        public WaitForSecondsRealtime(float time) { waitTime = time; m_WaitUntil = Time.realtimeSinceStartup + time; }
        public float waitTime { get; set; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_WaitUntil - 1e-4f;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static void Clear() => s_Running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Root = routine, MethodName = MethodNameOf(routine) };
            c.Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Running.Add(c);
            Step(c);
            return c;
        }

        static string MethodNameOf(IEnumerator routine)
        {
            string n = routine.GetType().Name;
            int open = n.IndexOf('<'), close = n.IndexOf('>');
            return open >= 0 && close > open ? n.Substring(open + 1, close - open - 1) : n;
        }

        internal static void Stop(Coroutine c)
        {
            c.Done = true;
            c.Stack.Clear();
            s_Running.Remove(c);
            c.Owner?.m_Coroutines.Remove(c);
        }

        static void Step(Coroutine c)
        {
            while (!c.Done && c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.Owner);
                    Stop(c);
                    return;
                }
                if (c.Done) return;
                if (!moved)
                {
                    c.Stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction))
                {
                    c.Stack.Push(nested);
                    continue;
                }
                c.Waiting = yielded;
                c.YieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds w) c.ResumeTime = Time.time + w.Seconds;
                return;
            }
            if (!c.Done) Stop(c);
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            object w = c.Waiting;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (w)
            {
                case WaitForSeconds _: return Time.time >= c.ResumeTime - 1e-4f;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case Coroutine other: return other.Done;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount > c.YieldFrame;
            }
        }

        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.Done || !s_Running.Contains(c)) continue;
                if (c.Owner != null && !c.Owner.IsAlive) { Stop(c); continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
        }
    }
}
