using System.Collections.Generic;
using QuanoRen.Core.Data;

namespace QuanoRen
{
    // One undo/redo entry: a step's saved state, its index, and copies of the jig's transitions and animation
    // groups at that time.
    public class HistoryStep
    {
        public StageData SavedState;
        public int StageIndex;
        public Dictionary<string, TransitionData> TransitionOverrides;
        public List<AnimationGroup> AnimationGroups;

        public HistoryStep(StageData savedState, int stageIndex, Dictionary<string, TransitionData> transitionOverrides,
            List<AnimationGroup> animationGroups)
        {
            SavedState = savedState;
            StageIndex = stageIndex;
            TransitionOverrides = transitionOverrides;
            AnimationGroups = animationGroups;
        }

        public HistoryStep(HistoryStep other)
        {
            SavedState = other.SavedState.Clone(false);
            StageIndex = other.StageIndex;
            TransitionOverrides = CloneTransitionOverrides(other.TransitionOverrides);
            AnimationGroups = CloneAnimationGroups(other.AnimationGroups);
        }

        public static Dictionary<string, TransitionData> CloneTransitionOverrides(Dictionary<string, TransitionData> overrides)
        {
            if (overrides == null)
            {
                return null;
            }
            var copy = new Dictionary<string, TransitionData>();
            foreach (var pair in overrides)
            {
                copy[pair.Key] = pair.Value?.Clone();
            }
            return copy;
        }

        public static List<AnimationGroup> CloneAnimationGroups(List<AnimationGroup> groups)
        {
            if (groups == null)
            {
                return null;
            }
            var copy = new List<AnimationGroup>(groups.Count);
            foreach (var group in groups)
            {
                copy.Add((AnimationGroup)group?.Clone());
            }
            return copy;
        }
    }
}
