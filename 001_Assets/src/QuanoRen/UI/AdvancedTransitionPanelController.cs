using System;
using UnityEngine;
using QuanoRen.Core.Transitions;

namespace QuanoRen.UI
{
    /// <summary>The transition section of the advanced tools; raises Initialized once it has its selection.</summary>
    public class AdvancedTransitionPanelController : MonoBehaviour
    {
        public event Action Initialized;

        public TransitionSelectionState Selection { get; private set; }

        public void Init(TransitionSelectionState selection)
        {
            Selection = selection;
            Initialized?.Invoke();
        }
    }
}
