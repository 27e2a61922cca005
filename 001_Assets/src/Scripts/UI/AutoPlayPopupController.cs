/*
 * Turns on autoplay for every stage transition. Show puts the default delay in a numeric-only
 * input. On confirm, the entered delay is parsed and clamped. An autoplay trigger with that delay
 * is then written into the transition overrides for each stage gap not owned by an animation
 * group, plus the "wrap" entry. After that a history state is pushed, the stage ribbon is told to
 * refresh, analytics are logged and the popup hides. The registry is created on first use and is
 * given a delegate that yields null if any link from DataManager to the animation groups is
 * missing.
 */
using UnityEngine;
using TMPro;
using QuanoRen.Core.Data;
using QuanoRen.Core.Transitions;
using QuanoRen.Core.UI;

namespace QuanoRen.UI
{
    public class AutoPlayPopupController : PopupBase
    {
        [Header("UI Components")]
        [SerializeField] private SimpleButton _enableAutoPlayButton = null;
        [SerializeField] private SimpleButton _cancelButton = null;
        [SerializeField] private SimpleInputField _delayInputField = null;

        private AnimationGroupRegistry _registry;
        private AnimationGroupRegistry Registry => _registry ?? (_registry = new AnimationGroupRegistry(
            () => JigSingleton<DataManager>.Instance?.JigData?.JigStageData?.AnimationGroups));

        private void Awake()
        {
            // Only keystrokes go through the validator. The value is parsed again on end edit and
            // on confirm, so the parse in those places is what counts.
            _delayInputField.onValidateInput = TransitionData.ValidateNumericInput;
        }

        public override void Show()
        {
            _delayInputField.text = TransitionData.FormatSeconds(TransitionData.Default.DelayBeforeNext);
            base.Show();
        }

        public void OnEnableAutoPlayButtonClicked()
        {
            // Unparseable text falls back to the default delay instead of aborting. Both the
            // parsed value and the fallback then pass through the same clamp.
            if (!TransitionData.TryParseTimeValue(_delayInputField.text, out float delaySeconds))
            {
                delaySeconds = TransitionData.Default.DelayBeforeNext;
            }
            delaySeconds = TransitionData.ClampDelay(delaySeconds);

            JigStageData jigData = DataManager.Instance.JigData.JigStageData;
            int stageCount = JigSingleton<StageManager>.Instance.StageCount;

            // N stages have N-1 transitions, keyed by their index as a string. With 4 stages the
            // keys "0", "1" and "2" are written, and transitions inside an animation group are
            // left as they are.
            for (int i = 0; i < stageCount - 1; i++)
            {
                if (!Registry.IsTransitionInGroup(i))
                {
                    TransitionData td = TransitionData.GetOrCreate(jigData.TransitionOverrides, i.ToString());
                    td.Trigger = "autoplay";
                    td.DelayBeforeNext = delaySeconds;
                }
            }

            // The "wrap" override is written only for two or more stages. With 0 or 1 stage the
            // loop does not run either, so no override changes, but history, ribbon and analytics
            // still run.
            if (stageCount >= 2)
            {
                TransitionData td = TransitionData.GetOrCreate(jigData.TransitionOverrides, "wrap");
                td.Trigger = "autoplay";
                td.DelayBeforeNext = delaySeconds;
            }

            // This runs only after every override is written, and the ribbon is notified
            // afterwards so it reads the updated data.
            JigSingleton<HistoryManager>.Instance.PushStateToHistory();

            UIController.Instance.MainCanvasController.StageRibbonPanelController.NotifyTransitionDataChanged();

            QuanoRen.Analytics.JigAnalytics.LogAutoplaySet(true);
            QuanoRen.Analytics.JigAnalytics.LogAutoplayDurationSet(delaySeconds);

            Hide();
        }

        public void OnCancelButtonClicked()
        {
            Hide();
        }

        public void OnDelayInputFieldEndEdit(string value)
        {
            // Text that fails to parse is left as typed. A parseable value is clamped and
            // rewritten through FormatSeconds, the same format Show uses.
            if (TransitionData.TryParseTimeValue(value, out float delaySeconds))
            {
                delaySeconds = TransitionData.ClampDelay(delaySeconds);
                _delayInputField.text = TransitionData.FormatSeconds(delaySeconds);
            }
        }
    }
}
