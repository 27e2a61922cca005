using UnityEngine;
using QuanoRen.Core.Transitions;

namespace QuanoRen.UI
{
    /// <summary>
    /// The workspace's properties panel, whichever it is (the UI Toolkit one or the legacy uGUI one).
    /// </summary>
    public interface IAdvancedToolsPanel
    {
        bool IsOn { get; }
        float Width { get; }
        bool Show(bool doTransition = true);
        bool Hide(bool doTransition = true);
        void OnExitingWorkspace();
        void RefreshMaterialProperties();
        void RefreshViewpointPreview(Texture2D texture);
        bool TryGetViewpointPreviewSize(out int width, out int height);
        void ResetActionSection();
        void AddAnimationGroup();
        void InitStepSelection(StepSelectionState stepSelection);
        void InitTransitions(TransitionSelectionState selection, TransitionLifecycleState lifecycle);
        void InitAnimationGroups(AnimationGroupSelectionState selection, AnimationGroupLifecycleState lifecycle);
    }
}
