using System;

namespace QuanoRen.Core.Transitions
{
    // Tells the views when the transitions' data changed or their handles were redrawn.
    public class TransitionLifecycleState
    {
        public event Action HandlesRedrawn;
        public event Action DataChanged;

        public void NotifyDataChanged()
        {
            DataChanged?.Invoke();
        }

        public void NotifyRedrawn()
        {
            HandlesRedrawn?.Invoke();
        }
    }
}
