using System.Collections.Generic;

namespace QuanoRen.Core.Data
{
    public partial class TransitionData
    {
        // An animation group plays its steps one after another: each of its transitions goes by itself.
        public static void EnforceAutoplayForGroup(Dictionary<string, TransitionData> overrides, AnimationGroup group)
        {
            if (overrides == null || group == null) return;
            for (var i = group.StartStepIndex; i < group.EndStepIndex; i++)
            {
                var data = GetOrCreate(overrides, KeyForIndex(i));
                data.Trigger = AUTOPLAY;
                if (data.DelayBeforeNext < 0f) data.DelayBeforeNext = 0f;
            }
        }

        public static void SetGroupDelay(Dictionary<string, TransitionData> overrides, AnimationGroup group, float delay)
        {
            if (overrides == null || group == null) return;
            for (var i = group.StartStepIndex; i < group.EndStepIndex; i++)
            {
                var data = GetOrCreate(overrides, KeyForIndex(i));
                data.Trigger = AUTOPLAY;
                data.DelayBeforeNext = delay;
            }
        }
    }
}
