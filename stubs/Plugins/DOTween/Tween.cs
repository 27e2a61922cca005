// DOTween replacement: tweens, tweeners and sequences. Each frame the manager (DOTween.cs) moves every playing
// tween on by the frame's time: after its delay it captures its start value, then sets the eased value of each
// frame, loops (restart, yoyo, incremental) and calls its callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public object target;
        public object id;
        public float timeScale = 1f;
        public TweenCallback onComplete, onUpdate, onKill, onStart, onPlay, onStepComplete;

        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease;
        internal EaseFunction customEase;
        internal bool autoKill = true;
        internal bool isIndependentUpdate;
        internal bool active = true;
        internal bool playing = true;
        internal bool complete;
        internal bool started;
        internal GameObject link;
        internal Sequence parent;

        float m_DelayElapsed;
        float m_Position;
        int m_Loop;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        public bool IsActive() => active;
        public bool IsPlaying() => active && playing && !complete;
        public bool IsComplete() => complete;
        public float Duration(bool includeLoops = true) => includeLoops ? FullDuration : duration;
        public float Elapsed(bool includeLoops = true) => includeLoops ? m_Position : m_Position - m_Loop * duration;
        public float Delay() => delay;

        internal abstract void Startup();
        internal abstract void Apply(int loop, float t);

        internal void Step(float dt)
        {
            if (!active || !playing || complete) return;
            if (!ReferenceEquals(link, null) && link == null || target is UnityEngine.Object o && o == null)
            {
                KillTween(false);
                return;
            }
            if (m_DelayElapsed < delay)
            {
                m_DelayElapsed += dt;
                if (m_DelayElapsed < delay) return;
                dt = m_DelayElapsed - delay;
            }
            Goto(m_Position + dt);
        }

        // Moves the tween body (after its delay) to the given time.
        internal void Goto(float position)
        {
            if (!active) return;
            if (!started)
            {
                started = true;
                Startup();
                onStart?.Invoke();
                onPlay?.Invoke();
            }
            bool ends = loops >= 0 && position >= FullDuration;
            int loop;
            float t;
            if (ends)
            {
                position = FullDuration;
                loop = Math.Max(loops, 1) - 1;
                t = 1f;
            }
            else if (duration <= 0f)
            {
                loop = 0;
                t = 1f;
            }
            else
            {
                loop = (int)(position / duration);
                t = (position - loop * duration) / duration;
            }
            for (int l = m_Loop; l < loop; l++) LoopEnded(l);
            m_Loop = loop;
            m_Position = position;
            if (loopType == LoopType.Yoyo && loop % 2 == 1) t = 1f - t;
            Apply(loop, t);
            onUpdate?.Invoke();
            if (!ends) return;
            complete = true;
            onStepComplete?.Invoke();
            onComplete?.Invoke();
            if (autoKill && parent == null) KillTween(false);
        }

        internal virtual void LoopEnded(int loop)
        {
            Apply(loop, loopType == LoopType.Yoyo && loop % 2 == 1 ? 0f : 1f);
            onStepComplete?.Invoke();
        }

        internal void ResetPosition()
        {
            m_Position = 0f;
            m_Loop = 0;
            m_DelayElapsed = 0f;
            complete = false;
        }

        internal void KillTween(bool complete)
        {
            if (!active) return;
            if (complete) Complete();
            if (!active) return;
            active = false;
            onKill?.Invoke();
        }

        public void Complete() => Complete(false);

        public void Complete(bool withCallbacks)
        {
            if (!active || complete || loops < 0) return;
            m_DelayElapsed = delay;
            Goto(FullDuration);
        }

        public void Play()
        {
            if (!active || playing) return;
            playing = true;
            onPlay?.Invoke();
        }

        public void Pause() => playing = false;

        public void TogglePause() => playing = !playing;

        public void Restart(bool includeDelay = true)
        {
            if (!active) return;
            ResetPosition();
            if (!includeDelay) m_DelayElapsed = delay;
            if (started) Apply(0, 0f);
            playing = true;
        }
    }

    public class Tweener : Tween
    {
        internal Tweener() { }
        internal override void Startup() { }
        internal override void Apply(int loop, float t) { }
    }

    // A tweener of one value through its getter and setter; `evaluate` gives the value between start and end.
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly DOGetter<T> m_Getter;
        readonly DOSetter<T> m_Setter;
        readonly Func<T, T, float, T> m_Evaluate;
        internal T start, end;
        bool m_From;

        internal ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> evaluate)
        {
            m_Getter = getter;
            m_Setter = setter;
            end = endValue;
            this.duration = duration;
            m_Evaluate = evaluate;
            ease = DOTween.defaultEaseType;
        }

        internal void SetFrom()
        {
            m_From = true;
            start = end;
            end = m_Getter();
            m_Setter(start);
        }

        internal override void Startup()
        {
            if (!m_From) start = m_Getter();
        }

        internal override void Apply(int loop, float t)
        {
            float e = EaseCurves.Evaluate(ease, t, customEase);
            if (loopType == LoopType.Incremental) e += loop;
            m_Setter(m_Evaluate(start, end, e));
        }
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float time, Tween tween, TweenCallback callback)> m_Items = new List<(float, Tween, TweenCallback)>();
        float m_LastAppendTime;
        float m_LastLocal = -1f;

        internal Sequence()
        {
            ease = Ease.Linear;
        }

        internal void Add(float time, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                DOTween.Detach(tween);
                tween.parent = this;
                duration = Mathf.Max(duration, time + tween.delay + tween.FullDuration);
            }
            else duration = Mathf.Max(duration, time);
            m_Items.Add((time, tween, callback));
        }

        internal float End => duration;

        internal void MarkAppend(float time) => m_LastAppendTime = time;
        internal float LastAppendTime => m_LastAppendTime;

        internal void Shift(float by)
        {
            for (int i = 0; i < m_Items.Count; i++) m_Items[i] = (m_Items[i].time + by, m_Items[i].tween, m_Items[i].callback);
            duration += by;
            m_LastAppendTime += by;
        }

        internal override void Startup() { }

        internal override void LoopEnded(int loop)
        {
            Apply(loop, 1f);
            onStepComplete?.Invoke();
            m_LastLocal = -1f;
            foreach (var item in m_Items) item.tween?.ResetPosition();
        }

        internal override void Apply(int loop, float t)
        {
            float local = EaseCurves.Evaluate(ease, t, customEase) * duration;
            foreach (var (time, tween, callback) in m_Items.ToArray())
            {
                if (callback != null)
                {
                    if (local >= time && m_LastLocal < time) callback();
                    continue;
                }
                if (local < time || !tween.active || tween.complete) continue;
                float body = local - time - tween.delay;
                if (body < 0f) continue;
                tween.Goto(Mathf.Min(body, tween.FullDuration));
            }
            m_LastLocal = local;
        }
    }

    // As DOTween's: killing a tween that is null (never made) does nothing.
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t?.KillTween(complete);
    }
}
