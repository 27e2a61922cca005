using DG.Tweening;

namespace QuanoRen.Core.Transitions
{
    // Turns a transition's easing type into the ease its step tweens use: "linear" moves evenly, anything else
    // (the default, "Ease-Out") slows into the step.
    public static class TransitionExecutor
    {
        public static EaseFunction MapEasingFunction(string easingType)
        {
            if (easingType == "linear")
            {
                return (time, duration, overshoot, period) => duration > 0f ? time / duration : 1f;
            }
            return (time, duration, overshoot, period) =>
            {
                float t = duration > 0f ? time / duration : 1f;
                return 1f - (1f - t) * (1f - t) * (1f - t);
            };
        }
    }
}
