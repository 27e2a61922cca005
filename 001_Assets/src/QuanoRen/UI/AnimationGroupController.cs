using System.Collections.Generic;
using UnityEngine;
using QuanoRen.Core.Data;
using QuanoRen.Core.Transitions;

namespace QuanoRen.UI
{
    /// <summary>
    /// Keeps the jig's animation groups in step with the ribbon's edits: moves, drags in and out of
    /// groups, reversal, insertion and deletion of steps.
    /// </summary>
    public class AnimationGroupController : MonoBehaviour
    {
        private AnimationGroupSelectionState _selection;

        private List<AnimationGroup> Groups
        {
            get => DataManager.Instance.JigData.JigStageData.AnimationGroups;
            set => DataManager.Instance.JigData.JigStageData.AnimationGroups = value;
        }

        public void Init(AnimationGroupSelectionState selection)
        {
            _selection = selection;
        }

        public void OnStepDragged(int oldIndex, int newIndex, IReadOnlyList<AnimationGroupMembershipDelta> deltas)
        {
            Groups = AnimationGroupDragIntentApplier.Apply(Groups, oldIndex, newIndex, deltas, PreviewCollapsePolicy.KeepSingleStepGroups);
            _selection?.Clear();
        }

        public void OnStepMoved(int oldIndex, int newIndex)
        {
            OnStepDragged(oldIndex, newIndex, new List<AnimationGroupMembershipDelta>());
        }

        public void OnTimelineReversed(int stepCount)
        {
            foreach (var group in Groups)
            {
                int start = stepCount - 1 - group.EndStepIndex;
                group.EndStepIndex = stepCount - 1 - group.StartStepIndex;
                group.StartStepIndex = start;
            }
        }

        public void OnStepWillBeInserted(int index)
        {
            foreach (var group in Groups)
            {
                if (group.StartStepIndex >= index)
                {
                    group.StartStepIndex++;
                    group.EndStepIndex++;
                }
                else if (group.EndStepIndex >= index)
                {
                    group.EndStepIndex++;
                }
            }
        }

        public void OnStepWillBeDeleted(int index)
        {
            AnimationGroupReconciler.OnStepWillBeDeleted(Groups, index);
            _selection?.Clear();
        }
    }
}
