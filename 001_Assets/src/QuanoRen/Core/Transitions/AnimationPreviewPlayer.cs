using System;
using System.Collections;
using QuanoRen.Core.Data;
using UnityEngine;

namespace QuanoRen.Core.Transitions
{
    // Plays an animation group in the editor: its steps in order with their transitions' timing, once, repeated
    // (Loop) or forth and back (Boomerang), RepeatCount times or until stopped (-1). Stops if the group is removed
    // or deselected.
    public class AnimationPreviewPlayer : MonoBehaviour
    {
        public event Action PreviewStarted;
        public event Action PreviewStopped;

        private Coroutine _preview;
        private AnimationGroup _group;
        private AnimationGroupLifecycleState _lifecycle;
        private AnimationGroupSelectionState _selection;

        public bool IsPlaying => _preview != null;

        // True while the preview itself changes the step, so step-change listeners can tell it from the user's.
        public bool IsPreviewNavigating { get; private set; }

        public void StartPreview(AnimationGroup group, AnimationGroupLifecycleState lifecycle, AnimationGroupSelectionState selection)
        {
            StopPreview();
            if (group == null)
            {
                return;
            }
            _group = group;
            _lifecycle = lifecycle;
            _selection = selection;
            if (_lifecycle != null)
            {
                _lifecycle.GroupRemoved += OnGroupRemoved;
            }
            if (_selection != null)
            {
                _selection.SelectionCleared += StopPreview;
            }
            _preview = StartCoroutine(Play(group));
            PreviewStarted?.Invoke();
        }

        public void StopPreview()
        {
            if (_lifecycle != null)
            {
                _lifecycle.GroupRemoved -= OnGroupRemoved;
                _lifecycle = null;
            }
            if (_selection != null)
            {
                _selection.SelectionCleared -= StopPreview;
                _selection = null;
            }
            if (_preview == null)
            {
                return;
            }
            StopCoroutine(_preview);
            _preview = null;
            _group = null;
            IsPreviewNavigating = false;
            PreviewStopped?.Invoke();
        }

        private void OnGroupRemoved(string groupId)
        {
            if (_group != null && _group.GroupId == groupId)
            {
                StopPreview();
            }
        }

        private IEnumerator Play(AnimationGroup group)
        {
            var stageManager = JigSingleton<StageManager>.Instance;
            yield return GoTo(stageManager, group.StartStepIndex, -1, false);

            int rounds = group.SupportsRepeat ? group.RepeatCount : 0;
            for (int round = 0; rounds < 0 || round <= rounds; round++)
            {
                for (int step = group.StartStepIndex + 1; step <= group.EndStepIndex; step++)
                {
                    yield return GoTo(stageManager, step, step - 1, true);
                }
                if (group.IsBoomerang)
                {
                    for (int step = group.EndStepIndex - 1; step >= group.StartStepIndex; step--)
                    {
                        yield return GoTo(stageManager, step, step, true);
                    }
                }
                else if (group.IsLoop && (rounds < 0 || round < rounds))
                {
                    yield return GoTo(stageManager, group.StartStepIndex, -1, false);
                }
            }

            _preview = null;
            StopPreview();
            PreviewStopped?.Invoke();
        }

        // Moves to a step with the timing of the transition crossed (none: at once), then waits for it to settle.
        private IEnumerator GoTo(StageManager stageManager, int step, int transitionIndex, bool tween)
        {
            if (stageManager == null || step < 0 || step >= stageManager.StageCount)
            {
                yield break;
            }
            var dataManager = JigSingleton<DataManager>.Instance;
            var overrides = dataManager != null ? dataManager.JigData?.JigStageData?.TransitionOverrides : null;
            var transition = transitionIndex >= 0
                ? TransitionData.ResolveByIndex(overrides, transitionIndex, stageManager.StageCount - 1)
                : null;
            float duration = !tween ? 0f
                : transition != null && transition.HasTransitionDuration ? transition.TransitionDuration
                : JigSingleton<GameManager>.Instance.TweenSpeed;

            IsPreviewNavigating = true;
            stageManager.SetCurrentStage(step, true, tween, true, true, duration,
                transition != null ? TransitionExecutor.MapEasingFunction(transition.EasingType) : null);
            IsPreviewNavigating = false;
            yield return new WaitForSeconds(duration);
            if (transition != null && transition.Trigger == "autoplay" && transition.DelayBeforeNext > 0f)
            {
                yield return new WaitForSeconds(transition.DelayBeforeNext);
            }
        }
    }
}
