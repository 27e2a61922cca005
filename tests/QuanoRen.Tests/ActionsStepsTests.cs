using System.Collections.Generic;
using QuanoRen.Core.Data;
using QuanoRen.Core.Transitions;
using Xunit;

namespace QuanoRen.Tests
{
    public class ActionsStepsTests
    {
        static AnimationGroup Group(string id, int start, int end, bool asOneStep = false) =>
            new AnimationGroup { GroupId = id, StartStepIndex = start, EndStepIndex = end, NavigateAsOneStep = asOneStep };

        [Fact]
        public void DeletingAStepShrinksOrShiftsGroupsAndDropsOnesLeftWithOneStep()
        {
            var groups = new List<AnimationGroup> { Group("a", 1, 2), Group("b", 4, 6) };
            AnimationGroupReconciler.OnStepWillBeDeleted(groups, 2);
            Assert.Single(groups);
            Assert.Equal(("b", 3, 5), (groups[0].GroupId, groups[0].StartStepIndex, groups[0].EndStepIndex));
        }

        [Fact]
        public void AGroupThatNavigatesAsOneStepIsCrossedInOneMove()
        {
            var sequencer = new StepSequencer(() => new List<AnimationGroup> { Group("a", 1, 3, true) });
            Assert.Equal(1, sequencer.GetEffectiveNextStep(0, 6));
            Assert.Equal(3, sequencer.GetEffectiveNextStep(1, 6));
            Assert.Equal(1, sequencer.GetEffectivePreviousStep(4, 6));
            Assert.Equal(2, sequencer.GetEffectiveTransitionIndex(1, 6, 1));
        }

        [Fact]
        public void AGroupCannotStartOnTheLastStepOrOverlapAnother()
        {
            var groups = new List<AnimationGroup> { Group("a", 2, 3) };
            Assert.True(AnimationGroupCreationEligibility.Evaluate(0, 5, groups).CanCreate);
            Assert.Equal(AnimationGroupCreationEligibility.EligibilityReason.NextStepInGroup,
                AnimationGroupCreationEligibility.Evaluate(1, 5, groups).Reason);
            Assert.Equal(AnimationGroupCreationEligibility.EligibilityReason.LastStep,
                AnimationGroupCreationEligibility.Evaluate(4, 5, groups).Reason);
            Assert.False(AnimationGroupCreationEligibility.EvaluateMultiSelection(3, 0, 2, 5, groups).CanCreate);
        }

        [Fact]
        public void ExitingAndReenteringTheStartingGroupLeavesNoMembershipChange()
        {
            var state = AnimationGroupDragMembershipState.ForStartingGroup("a");
            state = AnimationGroupDragMembershipReducer.Reduce(state, AnimationGroupDragMembershipEvent.Exit("a", AnimationGroupDragSide.Left));
            Assert.True(new AnimationGroupDragPlacement(0, 0, state).GroupExit);
            state = AnimationGroupDragMembershipReducer.Reduce(state, AnimationGroupDragMembershipEvent.Enter("b", AnimationGroupDragSide.Right));
            Assert.Equal("b", state.CurrentGroupId);
            state = AnimationGroupDragMembershipReducer.Reduce(state, AnimationGroupDragMembershipEvent.Enter("a", AnimationGroupDragSide.Left));
            Assert.False(state.HasDeltas);
        }
    }
}
