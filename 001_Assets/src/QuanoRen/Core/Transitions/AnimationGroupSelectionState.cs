using System;
using QuanoRen.Core.Data;

namespace QuanoRen.Core.Transitions
{
    // The animation group selected on the ribbon, shared by the ribbon, its overlay and the properties panel.
    public class AnimationGroupSelectionState
    {
        public event Action<AnimationGroup> SelectionChanged;
        public event Action SelectionCleared;

        public AnimationGroup SelectedGroup { get; private set; }
        public bool HasSelection => SelectedGroup != null;

        public void Select(AnimationGroup group)
        {
            if (group == null)
            {
                Clear();
                return;
            }
            SelectedGroup = group;
            SelectionChanged?.Invoke(group);
        }

        public void Clear()
        {
            if (SelectedGroup == null)
            {
                return;
            }
            SelectedGroup = null;
            SelectionCleared?.Invoke();
        }
    }
}
