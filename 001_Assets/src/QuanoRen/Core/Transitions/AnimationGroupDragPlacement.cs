using System.Collections.Generic;

namespace QuanoRen.Core.Transitions
{
    // Where a dragged step tile would land (PlacementIndex, its index after the move), the step the group
    // visuals aim at, and, when the drag crossed a group's edge, the membership state it leads to.
    public readonly struct AnimationGroupDragPlacement
    {
        public readonly int PlacementIndex;
        public readonly int AnimationGroupTargetIndex;
        public readonly bool HasMembershipState;
        public readonly AnimationGroupDragMembershipState MembershipState;

        public AnimationGroupDragPlacement(int placementIndex, int animationGroupTargetIndex)
        {
            PlacementIndex = placementIndex;
            AnimationGroupTargetIndex = animationGroupTargetIndex;
            HasMembershipState = false;
            MembershipState = default;
        }

        public AnimationGroupDragPlacement(int placementIndex, int animationGroupTargetIndex,
            AnimationGroupDragMembershipState membershipState)
        {
            PlacementIndex = placementIndex;
            AnimationGroupTargetIndex = animationGroupTargetIndex;
            HasMembershipState = true;
            MembershipState = membershipState;
        }

        public bool HasMembershipChange => HasMembershipState && MembershipState.HasDeltas;

        public IReadOnlyList<AnimationGroupMembershipDelta> Deltas => HasMembershipState ? MembershipState.ToDeltas() : null;

        // The tile left its group and is in no other.
        public bool GroupExit => HasMembershipState && MembershipState.StartingGroupExited && !MembershipState.HasEnteredGroup;

        // The tile entered a group from one of its sides.
        public bool GroupEntry => HasMembershipState && MembershipState.HasEnteredGroup;
    }
}
