using System;
using System.Collections;
using QuanoRen.Core.Data;
using UnityEngine;

namespace QuanoRen.Core.Transitions
{
    // Autoplay in the viewer: from the current step it waits each transition's delay, then moves on to the next
    // step, until it reaches a manual transition, the last step, or is stopped. Holding it paused stops the clock.
    public class StepTransitionHost : MonoBehaviour
    {
        public event Action<TransitionData> PlaybackStarted;
        public event Action<TransitionData> PlaybackContinued;
        public event Action PlaybackStopped;

        private Coroutine _playback;
        private StepSequencer _sequencer;

        public bool IsPlaying { get; private set; }
        public bool IsPaused { get; private set; }

        public StepSequencer Sequencer => _sequencer ??= new StepSequencer(() =>
            JigSingleton<DataManager>.Instance != null ? JigSingleton<DataManager>.Instance.JigData?.JigStageData?.AnimationGroups : null);

        public void StartPlayback()
        {
            StopPlayback();
            var transition = CurrentTransition();
            if (transition == null || transition.Trigger != "autoplay")
            {
                return;
            }
            IsPlaying = true;
            IsPaused = false;
            PlaybackStarted?.Invoke(transition);
            _playback = StartCoroutine(Play(transition));
        }

        public void StopPlayback()
        {
            if (_playback != null)
            {
                StopCoroutine(_playback);
                _playback = null;
            }
            IsPaused = false;
            if (!IsPlaying)
            {
                return;
            }
            IsPlaying = false;
            PlaybackStopped?.Invoke();
        }

        public void PausePlayback()
        {
            if (IsPlaying)
            {
                IsPaused = true;
            }
        }

        public void ResumePlayback()
        {
            IsPaused = false;
        }

        private IEnumerator Play(TransitionData transition)
        {
            var stageManager = JigSingleton<StageManager>.Instance;
            while (transition != null && transition.Trigger == "autoplay")
            {
                float waited = 0f;
                while (waited < transition.DelayBeforeNext || IsPaused)
                {
                    if (!IsPaused)
                    {
                        waited += Time.deltaTime;
                    }
                    yield return null;
                }

                int current = stageManager.CurrentStageIndex;
                int next = Sequencer.GetEffectiveNextStep(current, stageManager.StageCount);
                if (next >= stageManager.StageCount)
                {
                    break;
                }
                int transitionIndex = Sequencer.GetEffectiveTransitionIndex(current, stageManager.StageCount, 1);
                var crossed = TransitionData.ResolveByIndex(Overrides(), transitionIndex, stageManager.StageCount - 1);
                stageManager.NavigateWithTransitionDuration(next, transitionIndex, cancelAutoplay: false);
                float tween = crossed != null && crossed.HasTransitionDuration
                    ? crossed.TransitionDuration
                    : JigSingleton<GameManager>.Instance.TweenSpeed;
                yield return new WaitForSeconds(tween);

                transition = CurrentTransition();
                if (transition == null || transition.Trigger != "autoplay")
                {
                    break;
                }
                PlaybackContinued?.Invoke(transition);
            }

            _playback = null;
            IsPlaying = false;
            IsPaused = false;
            PlaybackStopped?.Invoke();
        }

        // The transition leaving the current step, or none on the last step.
        private TransitionData CurrentTransition()
        {
            var stageManager = JigSingleton<StageManager>.Instance;
            if (stageManager == null || stageManager.CurrentStageIndex >= stageManager.StageCount - 1)
            {
                return null;
            }
            int index = Sequencer.GetEffectiveTransitionIndex(stageManager.CurrentStageIndex, stageManager.StageCount, 1);
            return TransitionData.ResolveByIndex(Overrides(), index, stageManager.StageCount - 1);
        }

        private static System.Collections.Generic.Dictionary<string, TransitionData> Overrides()
        {
            var dataManager = JigSingleton<DataManager>.Instance;
            return dataManager != null ? dataManager.JigData?.JigStageData?.TransitionOverrides : null;
        }
    }
}
