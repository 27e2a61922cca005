using System;
using TMPro;
using UnityEngine;
using QuanoRen.Core.Transitions;

namespace QuanoRen.UI
{
    /// <summary>The steps section's animation summary: the animation group the current step belongs to.</summary>
    public class AnimationPanelController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _groupLabel;

        public event Action Initialized;

        public AnimationGroupSelectionState Selection { get; private set; }

        public void Init(AnimationGroupSelectionState selection, AnimationGroupLifecycleState lifecycle)
        {
            Selection = selection;
            Initialized?.Invoke();
        }

        public void RefreshForCurrentStep()
        {
            int stepIndex = JigSingleton<StageManager>.Instance.CurrentStageIndex;
            var groups = DataManager.Instance.JigData.JigStageData.AnimationGroups;
            var group = groups?.Find(g => g.StartStepIndex <= stepIndex && stepIndex <= g.EndStepIndex);
            _groupLabel.text = group != null ? group.DisplayType : "None";
        }
    }
}
