using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // The rules the ribbon follows while a step tile is dragged across animation groups' edges.
    // Placements are the dragged tile's index once moved; a group's boundary target is its first (Left) or last
    // (Right) step.
    public static class AnimationGroupDragPreview
    {
        // An entered group is kept while the pointer stays over it and not over the exit of the current group.
        public static bool ShouldKeepEnteredGroupState(AnimationGroupDragMembershipState state, bool overCurrentGroupExit,
            bool overEnteredGroup)
        {
            return state.HasEnteredGroup && !overCurrentGroupExit && overEnteredGroup;
        }

        // Entering at the group's target boundary lands the tile at that edge; elsewhere the natural placement holds.
        public static int ResolveGroupEntryPlacement(AnimationGroup group, AnimationGroup realGroup, int fromIndex,
            int naturalPlacement, int animationTargetIndex)
        {
            AnimationGroup boundaryGroup = realGroup ?? group;
            if (boundaryGroup == null)
            {
                return naturalPlacement;
            }
            if (animationTargetIndex == boundaryGroup.StartStepIndex)
            {
                return GetGroupEntryBoundaryPlacement(boundaryGroup, fromIndex, AnimationGroupDragSide.Left);
            }
            if (animationTargetIndex == boundaryGroup.EndStepIndex)
            {
                return GetGroupEntryBoundaryPlacement(boundaryGroup, fromIndex, AnimationGroupDragSide.Right);
            }
            return naturalPlacement;
        }

        // Re-entering the group the tile just left, on the side it left by, reuses the exit's boundary.
        public static bool ShouldUseLastExitBoundaryForEntry(AnimationGroupDragMembershipState state, string groupId,
            AnimationGroupDragSide side)
        {
            return !string.IsNullOrEmpty(groupId) &&
                   state.StartingGroupId == groupId &&
                   state.StartingGroupExited &&
                   state.LastEvent.Kind == AnimationGroupDragMembershipEventKind.Exit &&
                   state.LastEvent.GroupId == groupId &&
                   state.LastEvent.Side == side;
        }

        // The tile's index once moved to just before (Left) or just after (Right) the group.
        public static int GetGroupEntryBoundaryPlacement(AnimationGroup group, int fromIndex, AnimationGroupDragSide side)
        {
            if (group == null)
            {
                return fromIndex;
            }
            if (side == AnimationGroupDragSide.Left)
            {
                return fromIndex < group.StartStepIndex ? group.StartStepIndex - 1 : group.StartStepIndex;
            }
            return fromIndex <= group.EndStepIndex ? group.EndStepIndex : group.EndStepIndex + 1;
        }

        // A crossing into a group from outside any group is resolved before the placeholder moves.
        public static bool ShouldResolveOutsideGroupEntryBeforePlaceholder(bool hasPreviewMembershipState,
            bool hasCurrentGroup, bool foundEntryCrossing)
        {
            return foundEntryCrossing && !hasCurrentGroup;
        }

        // An entry into a group the drag has just left again is stale.
        public static bool ShouldIgnoreStaleGroupEntryAfterExit(AnimationGroupDragMembershipState state, string groupId)
        {
            return !state.HasEnteredGroup &&
                   state.LastEvent.Kind == AnimationGroupDragMembershipEventKind.Exit &&
                   state.LastEvent.GroupId == groupId;
        }

        public static bool IsGroupEntryPlaceholderForGroup(AnimationGroup group, int placementIndex, int animationTargetIndex)
        {
            if (group == null)
            {
                return false;
            }
            bool atBoundary = animationTargetIndex == group.StartStepIndex || animationTargetIndex == group.EndStepIndex;
            return atBoundary && placementIndex >= group.StartStepIndex - 1 && placementIndex <= group.EndStepIndex + 1;
        }

        // The tile's index once it leaves its group by a side: before or after the steps that remain in it.
        public static int GetGroupExitPlacement(AnimationGroup group, int draggedIndex, AnimationGroupDragSide side, int stepCount)
        {
            if (group == null || stepCount <= 0)
            {
                return 0;
            }
            int placement = side == AnimationGroupDragSide.Left ? group.StartStepIndex : group.EndStepIndex;
            if (draggedIndex < group.StartStepIndex || draggedIndex > group.EndStepIndex)
            {
                placement = side == AnimationGroupDragSide.Left ? group.StartStepIndex - 1 : group.EndStepIndex + 1;
                if (draggedIndex < group.StartStepIndex)
                {
                    placement = side == AnimationGroupDragSide.Left ? group.StartStepIndex - 1 : group.EndStepIndex;
                }
            }
            return placement < 0 ? 0 : placement >= stepCount ? stepCount - 1 : placement;
        }

        // The span of the group's steps other than the dragged one.
        public static bool TryGetRemainingGroupRange(AnimationGroup group, int fromIndex, out int startIndex, out int endIndex)
        {
            startIndex = -1;
            endIndex = -1;
            if (group == null)
            {
                return false;
            }
            startIndex = group.StartStepIndex;
            endIndex = group.EndStepIndex;
            if (fromIndex == startIndex)
            {
                startIndex++;
            }
            else if (fromIndex == endIndex)
            {
                endIndex--;
            }
            return startIndex <= endIndex;
        }

        public static bool TryGetGroupById(IList<AnimationGroup> groups, string groupId, out AnimationGroup group)
        {
            group = null;
            if (groups == null || string.IsNullOrEmpty(groupId))
            {
                return false;
            }
            foreach (var candidate in groups)
            {
                if (candidate != null && candidate.GroupId == groupId)
                {
                    group = candidate;
                    return true;
                }
            }
            return false;
        }
    }
}
