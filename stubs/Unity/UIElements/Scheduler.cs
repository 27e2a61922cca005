// Stand-in for the UI Toolkit scheduler and transition animations: scheduled items run on the frame loop (in
// milliseconds of Time.time) for elements in a panel; `experimental.animation.Start` runs a value from one
// number to another over its duration, eased, then calls onAnimationCompleted (Stop calls it too).
using System;

namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> m_Action;
        long m_Created;
        long m_Delay;
        long m_Interval = -1;
        long m_Duration = -1;
        long m_LastRun = -1;
        Func<bool> m_Until;

        internal ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            m_Action = action;
            m_Created = Scheduler.Now;
            isActive = true;
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            if (!element.m_Scheduled.Contains(this)) element.m_Scheduled.Add(this);
        }

        public void Pause()
        {
            isActive = false;
            element.m_Scheduled.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            m_Created = Scheduler.Now;
            m_Delay = delayMs;
            m_LastRun = -1;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { m_Delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { m_Interval = Math.Max(0, intervalMs); return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { m_Until = stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long durationMs) { m_Duration = durationMs; return this; }

        internal void Tick(long now)
        {
            if (!isActive) return;
            if (m_Until != null && m_Until())
            {
                Pause();
                return;
            }
            long due = m_LastRun < 0 ? m_Created + m_Delay : m_LastRun + m_Interval;
            if (now < due) return;
            var state = new TimerState { start = m_LastRun < 0 ? m_Created : m_LastRun, now = now };
            m_LastRun = now;
            try
            {
                m_Action(state);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (m_Interval < 0 || (m_Duration >= 0 && now - m_Created - m_Delay >= m_Duration)) Pause();
        }
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement m_Owner;
        internal Scheduler(VisualElement owner) { m_Owner = owner; }

        internal static long Now => (long)Math.Round(Time.time * 1000.0);

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(m_Owner, timerUpdateEvent);
            m_Owner.m_Scheduled.Add(item);
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent) => Execute(_ => updateEvent());
    }
}

namespace UnityEngine.UIElements.Experimental
{
    public interface IExperimentalFeatures
    {
        ITransitionAnimations animation { get; }
    }

    internal sealed class ExperimentalFeatures : IExperimentalFeatures
    {
        internal ExperimentalFeatures(VisualElement owner) { animation = new TransitionAnimations(owner); }
        public ITransitionAnimations animation { get; }
    }

    public interface ITransitionAnimations
    {
        ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged);
    }

    internal sealed class TransitionAnimations : ITransitionAnimations
    {
        readonly VisualElement m_Owner;
        internal TransitionAnimations(VisualElement owner) { m_Owner = owner; }

        public ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged)
        {
            var animation = new ValueAnimation<float>(m_Owner, from, to, durationMs, (a, b, t) => a + (b - a) * t, onValueChanged);
            animation.Start();
            return animation;
        }
    }

    public static class Easing
    {
        public static float OutQuad(float t) => t * (2f - t);
        public static float Linear(float t) => t;
    }

    public sealed class ValueAnimation<T>
    {
        readonly VisualElement m_Owner;
        readonly T m_From;
        readonly T m_To;
        readonly Func<T, T, float, T> m_Interpolate;
        readonly Action<VisualElement, T> m_OnValueChanged;
        IVisualElementScheduledItem m_Item;
        long m_StartTime;

        internal ValueAnimation(VisualElement owner, T from, T to, int durationMs, Func<T, T, float, T> interpolate, Action<VisualElement, T> onValueChanged)
        {
            m_Owner = owner;
            m_From = from;
            m_To = to;
            this.durationMs = durationMs;
            m_Interpolate = interpolate;
            m_OnValueChanged = onValueChanged;
        }

        public int durationMs { get; set; }
        public Func<float, float> easingCurve { get; set; } = Easing.OutQuad;
        public Action onAnimationCompleted { get; set; }
        public bool isRunning { get; private set; }

        public ValueAnimation<T> Ease(Func<float, float> easing) { easingCurve = easing; return this; }
        public ValueAnimation<T> OnCompleted(Action callback) { onAnimationCompleted = callback; return this; }

        public void Start()
        {
            isRunning = true;
            m_StartTime = -1;
            m_Item = m_Owner.schedule.Execute(Step).Every(0);
        }

        void Step(TimerState state)
        {
            if (m_StartTime < 0) m_StartTime = state.now;
            float t = durationMs <= 0 ? 1f : Mathf.Clamp01((state.now - m_StartTime) / (float)durationMs);
            m_OnValueChanged?.Invoke(m_Owner, m_Interpolate(m_From, m_To, easingCurve(t)));
            if (t >= 1f) Stop();
        }

        public void Stop()
        {
            if (!isRunning) return;
            isRunning = false;
            m_Item?.Pause();
            onAnimationCompleted?.Invoke();
        }
    }
}
