using System;
using UnityEngine;
using QuanoRen.Core.Transitions;

namespace QuanoRen.UI
{
    /// <summary>The animation section of the advanced tools: creates and edits the selected animation group.</summary>
    public class AnimationCreationPanelController : MonoBehaviour
    {
        public event Action Initialized;

        public AnimationGroupSelectionState Selection { get; private set; }

        public AnimationGroupLifecycleState Lifecycle { get; private set; }

        public void Init(AnimationGroupSelectionState selection, AnimationGroupLifecycleState lifecycle)
        {
            Selection = selection;
            Lifecycle = lifecycle;
            Initialized?.Invoke();
        }

        public void AddAnimationGroup()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.CreateAnimationGroupForSelection();
        }
    }
}
