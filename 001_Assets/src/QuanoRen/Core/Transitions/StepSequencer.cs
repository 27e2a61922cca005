using System;
using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // The order the viewer walks the steps in: a group that navigates as one step is crossed in one move, from its
    // first step to its last and back. Transition i joins step i to step i + 1.
    public class StepSequencer
    {
        private readonly AnimationGroupRegistry _registry;

        public StepSequencer(Func<List<AnimationGroup>> getGroups)
        {
            _registry = new AnimationGroupRegistry(getGroups);
        }

        public int GetEffectiveNextStep(int currentStep, int stepCount)
        {
            var group = OneStepGroup(currentStep);
            int next = group != null && currentStep < group.EndStepIndex ? group.EndStepIndex : currentStep + 1;
            return next < stepCount ? next : stepCount;
        }

        public int GetEffectivePreviousStep(int currentStep, int stepCount)
        {
            var group = OneStepGroup(currentStep);
            if (group != null && currentStep > group.StartStepIndex)
            {
                return group.StartStepIndex;
            }
            return currentStep > 0 ? ResolveGroupEntry(currentStep - 1) : 0;
        }

        // The transition crossed last on the way: into the next step going forward, out of the previous one back.
        public int GetEffectiveTransitionIndex(int currentStep, int stepCount, int direction)
        {
            if (direction >= 0)
            {
                int next = GetEffectiveNextStep(currentStep, stepCount);
                return next >= stepCount ? currentStep : next - 1;
            }
            return GetEffectivePreviousStep(currentStep, stepCount);
        }

        // A step inside a one-step group is entered at the group's first step.
        public int ResolveGroupEntry(int step)
        {
            var group = OneStepGroup(step);
            return group != null ? group.StartStepIndex : step;
        }

        private AnimationGroup OneStepGroup(int step)
        {
            var group = _registry.FindGroupContainingStep(step);
            return group != null && group.NavigateAsOneStep ? group : null;
        }
    }
}
