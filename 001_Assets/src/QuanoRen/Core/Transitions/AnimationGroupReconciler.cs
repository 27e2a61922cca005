using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // Keeps animation groups on their steps when steps are inserted, deleted, moved or reversed. A group left with
    // fewer than two steps is removed.
    public static class AnimationGroupReconciler
    {
        public static void OnStepWillBeDeleted(List<AnimationGroup> groups, int stepIndex)
        {
            if (groups == null)
            {
                return;
            }
            foreach (var group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                if (stepIndex < group.StartStepIndex)
                {
                    group.StartStepIndex--;
                    group.EndStepIndex--;
                }
                else if (stepIndex <= group.EndStepIndex)
                {
                    group.EndStepIndex--;
                }
            }
            RemoveCollapsed(groups);
        }

        // A step inserted inside a group joins it; one inserted before it pushes it on.
        public static void OnStepWillBeInserted(List<AnimationGroup> groups, int stepIndex)
        {
            if (groups == null)
            {
                return;
            }
            foreach (var group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                if (stepIndex <= group.StartStepIndex)
                {
                    group.StartStepIndex++;
                    group.EndStepIndex++;
                }
                else if (stepIndex <= group.EndStepIndex)
                {
                    group.EndStepIndex++;
                }
            }
        }

        public static void OnStepMoved(List<AnimationGroup> groups, int fromIndex, int toIndex)
        {
            if (groups == null)
            {
                return;
            }
            // The groups keep their identity (selections hold them); only their bounds follow the move.
            var moved = MoveStep(groups, fromIndex, toIndex, null, false);
            groups.RemoveAll(g => g == null || !moved.Exists(m => m.GroupId == g.GroupId));
            foreach (var group in groups)
            {
                var bounds = moved.Find(m => m.GroupId == group.GroupId);
                group.StartStepIndex = bounds.StartStepIndex;
                group.EndStepIndex = bounds.EndStepIndex;
            }
        }

        public static void OnTimelineReversed(List<AnimationGroup> groups, int stepCount)
        {
            if (groups == null)
            {
                return;
            }
            foreach (var group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                int start = stepCount - 1 - group.EndStepIndex;
                group.EndStepIndex = stepCount - 1 - group.StartStepIndex;
                group.StartStepIndex = start;
            }
        }

        internal static void RemoveCollapsed(List<AnimationGroup> groups)
        {
            groups.RemoveAll(g => g == null || g.EndStepIndex <= g.StartStepIndex);
        }

        // The groups once a step moves and joins or leaves groups as the deltas say; the given groups are untouched.
        internal static List<AnimationGroup> MoveStep(List<AnimationGroup> groups, int fromIndex, int toIndex,
            IReadOnlyList<AnimationGroupMembershipDelta> deltas, bool keepSingleStepGroups)
        {
            var result = new List<AnimationGroup>();
            if (groups == null)
            {
                return result;
            }

            foreach (var source in groups)
            {
                if (source == null)
                {
                    continue;
                }
                var group = (AnimationGroup)source.Clone();
                bool wasMember = source.ContainsStep(fromIndex);
                int start = int.MaxValue;
                int end = int.MinValue;
                for (int i = source.StartStepIndex; i <= source.EndStepIndex; i++)
                {
                    if (i == fromIndex)
                    {
                        continue;
                    }
                    int moved = Remap(i, fromIndex, toIndex);
                    start = moved < start ? moved : start;
                    end = moved > end ? moved : end;
                }

                bool exits = false;
                bool enters = false;
                if (deltas != null)
                {
                    foreach (var delta in deltas)
                    {
                        if (!delta.IsValid || delta.GroupId != source.GroupId)
                        {
                            continue;
                        }
                        exits |= delta.Kind == AnimationGroupMembershipDeltaKind.Exit;
                        enters |= delta.Kind == AnimationGroupMembershipDeltaKind.Enter;
                    }
                }

                if (start == int.MaxValue)
                {
                    start = end = toIndex;
                }
                else
                {
                    bool adjacent = toIndex >= start - 1 && toIndex <= end + 1;
                    bool inside = toIndex > start && toIndex < end;
                    if (inside || enters || (wasMember && !exits && adjacent))
                    {
                        start = toIndex < start ? toIndex : start;
                        end = toIndex > end ? toIndex : end;
                    }
                }

                group.StartStepIndex = start;
                group.EndStepIndex = end;
                if (end > start || keepSingleStepGroups)
                {
                    result.Add(group);
                }
            }
            return result;
        }

        // The index a step other than the moved one has after the move.
        private static int Remap(int index, int fromIndex, int toIndex)
        {
            if (fromIndex < toIndex && index > fromIndex && index <= toIndex)
            {
                return index - 1;
            }
            if (fromIndex > toIndex && index >= toIndex && index < fromIndex)
            {
                return index + 1;
            }
            return index;
        }
    }
}
