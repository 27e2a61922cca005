using System;

namespace QuanoRen.Core.Transitions
{
    // Tells the views when animation groups are added, removed, edited or redrawn.
    public class AnimationGroupLifecycleState
    {
        public event Action<string> GroupAdded;
        public event Action<string> GroupRemoved;
        public event Action DataChanged;
        public event Action GroupsRedrawn;

        public void NotifyAdded(string groupId)
        {
            GroupAdded?.Invoke(groupId);
            DataChanged?.Invoke();
        }

        public void NotifyRemoved(string groupId)
        {
            GroupRemoved?.Invoke(groupId);
            DataChanged?.Invoke();
        }

        public void NotifyDataChanged()
        {
            DataChanged?.Invoke();
        }

        public void NotifyRedrawn()
        {
            GroupsRedrawn?.Invoke();
        }
    }
}
