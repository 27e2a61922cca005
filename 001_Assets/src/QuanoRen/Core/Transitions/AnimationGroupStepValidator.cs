using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // Checks a typed first or last step (1-based) of an animation group: it must leave the group two steps or more,
    // stay within the jig's steps and not run into a neighbouring group. A refused value shows the current one.
    public static class AnimationGroupStepValidator
    {
        public struct Result
        {
            public bool IsValid;
            public int DisplayValue;

            public Result(bool isValid, int displayValue)
            {
                IsValid = isValid;
                DisplayValue = displayValue;
            }
        }

        public static Result ValidateFromStep(int typedStep, AnimationGroup group, List<AnimationGroup> groups, int stageCount)
        {
            int index = typedStep - 1;
            int lowest = 0;
            foreach (var other in Others(group, groups))
            {
                if (other.EndStepIndex < group.StartStepIndex && other.EndStepIndex + 1 > lowest)
                {
                    lowest = other.EndStepIndex + 1;
                }
            }
            bool valid = index >= lowest && index < group.EndStepIndex;
            return new Result(valid, (valid ? index : group.StartStepIndex) + 1);
        }

        public static Result ValidateToStep(int typedStep, AnimationGroup group, List<AnimationGroup> groups, int stageCount)
        {
            int index = typedStep - 1;
            int highest = stageCount - 1;
            foreach (var other in Others(group, groups))
            {
                if (other.StartStepIndex > group.EndStepIndex && other.StartStepIndex - 1 < highest)
                {
                    highest = other.StartStepIndex - 1;
                }
            }
            bool valid = index > group.StartStepIndex && index <= highest;
            return new Result(valid, (valid ? index : group.EndStepIndex) + 1);
        }

        private static IEnumerable<AnimationGroup> Others(AnimationGroup group, List<AnimationGroup> groups)
        {
            if (groups == null)
            {
                yield break;
            }
            foreach (var other in groups)
            {
                if (other != null && other != group && other.GroupId != group.GroupId)
                {
                    yield return other;
                }
            }
        }
    }
}
