using UnityEngine;
using QuanoRen.Core.Transitions;

namespace QuanoRen.UI
{
    /// <summary>
    /// The uGUI advanced tools panel seen through <see cref="IAdvancedToolsPanel"/>.
    /// </summary>
    public class LegacyAdvancedToolsPanel : IAdvancedToolsPanel
    {
        private readonly AdvancedToolsPanelController _controller;

        public LegacyAdvancedToolsPanel(AdvancedToolsPanelController controller)
        {
            _controller = controller;
        }

        public bool IsOn => _controller.IsOn;

        public float Width => _controller.RectTransform.rect.width;

        public bool Show(bool doTransition = true) => _controller.Show(doTransition);

        public bool Hide(bool doTransition = true) => _controller.Hide(doTransition);

        public void OnExitingWorkspace()
        {
            _controller.Hide(false);
        }

        public void RefreshMaterialProperties()
        {
            _controller.MaterialPropertiesPanel.RefreshPanel();
        }

        public void RefreshViewpointPreview(Texture2D texture)
        {
            _controller.ViewpointPanel.SetPreview(texture);
        }

        public bool TryGetViewpointPreviewSize(out int width, out int height)
        {
            return _controller.ViewpointPanel.TryGetPreviewSize(out width, out height);
        }

        public void ResetActionSection()
        {
            _controller.ActionPanel.gameObject.SetActive(false);
        }

        public void AddAnimationGroup()
        {
            _controller.AnimationCreationPanel.AddAnimationGroup();
        }

        public void InitStepSelection(StepSelectionState stepSelection)
        {
            _controller.InitStepSelection(stepSelection);
        }

        public void InitTransitions(TransitionSelectionState selection, TransitionLifecycleState lifecycle)
        {
            _controller.TransitionPanel.Init(selection);
        }

        public void InitAnimationGroups(AnimationGroupSelectionState selection, AnimationGroupLifecycleState lifecycle)
        {
            _controller.AnimationCreationPanel.Init(selection, lifecycle);
            _controller.AnimationPanel.Init(selection, lifecycle);
        }
    }
}
