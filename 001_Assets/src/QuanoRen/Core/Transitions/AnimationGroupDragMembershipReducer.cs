namespace QuanoRen.Core.Transitions
{
    // Folds one edge crossing of a drag into the drag's membership state.
    public static class AnimationGroupDragMembershipReducer
    {
        public static AnimationGroupDragMembershipState Reduce(AnimationGroupDragMembershipState state,
            AnimationGroupDragMembershipEvent membershipEvent)
        {
            if (!membershipEvent.IsValid)
            {
                return state;
            }

            string groupId = membershipEvent.GroupId;
            if (membershipEvent.Kind == AnimationGroupDragMembershipEventKind.Exit)
            {
                if (state.HasEnteredGroup && state.EnteredGroupId == groupId)
                {
                    return state.WithoutEnteredGroup().WithLastEvent(membershipEvent, true);
                }
                if (groupId == state.StartingGroupId)
                {
                    return state.WithStartingGroupExited(true).WithLastEvent(membershipEvent, false);
                }
                return state.WithLastEvent(membershipEvent, false);
            }

            // Coming back into the group the tile started in undoes its exit.
            if (groupId == state.StartingGroupId)
            {
                return state.WithStartingGroupExited(false).WithoutEnteredGroup().WithLastEvent(membershipEvent, state.HasEnteredGroup);
            }
            return state.WithEnteredGroup(groupId, membershipEvent.Side).WithLastEvent(membershipEvent, false);
        }
    }
}
