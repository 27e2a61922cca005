using System.Collections.Generic;

namespace QuanoRen.Core.Data
{
    // Whether a new animation group can start at a step (a single step makes a two-step group with the next one)
    // or cover a multi-step selection: it needs two steps or more, and no step already in a group.
    public static class AnimationGroupCreationEligibility
    {
        public enum EligibilityReason
        {
            Eligible,
            MultiSelectionEligible,
            NotEnoughSteps,
            LastStep,
            StepInGroup,
            NextStepInGroup,
            RangeOverlapsGroup,
            SelectionNotContiguous
        }

        public struct Result
        {
            public bool CanCreate;
            public EligibilityReason Reason;

            public Result(bool canCreate, EligibilityReason reason)
            {
                CanCreate = canCreate;
                Reason = reason;
            }
        }

        public static Result Evaluate(int currentStepIndex, int stageCount, List<AnimationGroup> groups)
        {
            if (stageCount < 2)
            {
                return new Result(false, EligibilityReason.NotEnoughSteps);
            }
            if (IsInGroup(currentStepIndex, groups))
            {
                return new Result(false, EligibilityReason.StepInGroup);
            }
            if (currentStepIndex >= stageCount - 1)
            {
                return new Result(false, EligibilityReason.LastStep);
            }
            if (IsInGroup(currentStepIndex + 1, groups))
            {
                return new Result(false, EligibilityReason.NextStepInGroup);
            }
            return new Result(true, EligibilityReason.Eligible);
        }

        public static Result EvaluateMultiSelection(int selectedCount, int selectionMin, int selectionMax, int stageCount,
            List<AnimationGroup> groups)
        {
            if (selectedCount != selectionMax - selectionMin + 1)
            {
                return new Result(false, EligibilityReason.SelectionNotContiguous);
            }
            var result = EvaluateRange(selectionMin, selectionMax, stageCount, groups);
            return result.CanCreate ? new Result(true, EligibilityReason.MultiSelectionEligible) : result;
        }

        public static Result EvaluateRange(int startStepIndex, int endStepIndex, int stageCount, List<AnimationGroup> groups)
        {
            if (stageCount < 2 || endStepIndex <= startStepIndex || startStepIndex < 0 || endStepIndex >= stageCount)
            {
                return new Result(false, EligibilityReason.NotEnoughSteps);
            }
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    if (group != null && group.StartStepIndex <= endStepIndex && group.EndStepIndex >= startStepIndex)
                    {
                        return new Result(false, EligibilityReason.RangeOverlapsGroup);
                    }
                }
            }
            return new Result(true, EligibilityReason.Eligible);
        }

        public static string GetTooltipText(EligibilityReason reason)
        {
            switch (reason)
            {
                case EligibilityReason.Eligible:
                case EligibilityReason.MultiSelectionEligible:
                    return "Create an animation from the selected steps";
                default:
                    return GetNotificationMessage(reason);
            }
        }

        public static string GetNotificationMessage(EligibilityReason reason)
        {
            switch (reason)
            {
                case EligibilityReason.NotEnoughSteps:
                    return "An animation needs at least two steps.";
                case EligibilityReason.LastStep:
                    return "An animation can't start on the last step. Select an earlier step.";
                case EligibilityReason.StepInGroup:
                    return "This step is already part of an animation.";
                case EligibilityReason.NextStepInGroup:
                    return "The next step is already part of an animation.";
                case EligibilityReason.RangeOverlapsGroup:
                    return "The selected steps overlap an existing animation.";
                case EligibilityReason.SelectionNotContiguous:
                    return "Select steps that follow each other to create an animation.";
                case EligibilityReason.MultiSelectionEligible:
                    return "Click + to create an animation from the selected steps";
                default:
                    return "Click + to create an animation from this step to the next";
            }
        }

        private static bool IsInGroup(int stepIndex, List<AnimationGroup> groups)
        {
            if (groups == null)
            {
                return false;
            }
            foreach (var group in groups)
            {
                if (group != null && group.ContainsStep(stepIndex))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
