using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // The groups as they would be once a step moves from one index to another and joins or leaves groups as the
    // drag's deltas say. The given groups are left untouched.
    public static class AnimationGroupDragIntentApplier
    {
        public static List<AnimationGroup> Apply(List<AnimationGroup> groups, int fromIndex, int toIndex,
            IReadOnlyList<AnimationGroupMembershipDelta> deltas, PreviewCollapsePolicy policy)
        {
            return AnimationGroupReconciler.MoveStep(groups, fromIndex, toIndex, deltas,
                policy == PreviewCollapsePolicy.KeepSingleStepGroups);
        }
    }
}
