using System;
using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // Looks animation groups up in the open jig's list, read afresh on each call.
    // Transition i joins step i to step i + 1; a group owns the transitions between its steps.
    public class AnimationGroupRegistry
    {
        private readonly Func<List<AnimationGroup>> _getGroups;

        public AnimationGroupRegistry(Func<List<AnimationGroup>> getGroups)
        {
            _getGroups = getGroups;
        }

        public AnimationGroup FindGroupContainingStep(int stepIndex)
        {
            var groups = _getGroups?.Invoke();
            if (groups == null)
            {
                return null;
            }
            foreach (var group in groups)
            {
                if (group != null && group.ContainsStep(stepIndex))
                {
                    return group;
                }
            }
            return null;
        }

        public bool IsTransitionInGroup(int transitionIndex)
        {
            var groups = _getGroups?.Invoke();
            if (groups == null)
            {
                return false;
            }
            foreach (var group in groups)
            {
                if (group != null && transitionIndex >= group.StartStepIndex && transitionIndex < group.EndStepIndex)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
