using System;
using System.Collections.Generic;
using QuanoRen.Core.Data;
using QuanoRen.Core.Transitions;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // The ribbon's transition handles: one toggle after each step tile but the last (transition i joins step i to
    // step i + 1), showing whether it autoplays, selecting it on a tap. It also keeps the transitions' settings on
    // their steps when steps are inserted, deleted, moved or reversed.
    public class StepTransitionController : MonoBehaviour
    {
        private TransitionSelectionState _selection;
        private TransitionLifecycleState _lifecycle;
        private GameObject _handlePrefab;
        private readonly List<TransitionHandleController> _handles = new List<TransitionHandleController>();
        private bool _handlesShown = true;

        public void Init(TransitionSelectionState selection, TransitionLifecycleState lifecycle, GameObject handlePrefab)
        {
            _selection = selection;
            _lifecycle = lifecycle;
            _handlePrefab = handlePrefab;
            _selection.SelectionChanged += _ => RefreshToggles();
            _selection.MultiSelectionChanged += _ => RefreshToggles();
            _selection.SelectionCleared += RefreshToggles;
            _lifecycle.DataChanged += RefreshIcons;
        }

        public void RedrawAllHandles()
        {
            DestroyAllHandles();
            var ribbon = JigSingleton<UIController>.Instance != null
                ? JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController
                : null;
            if (ribbon == null || _handlePrefab == null)
            {
                return;
            }
            var tiles = ribbon.Buttons;
            for (int i = 0; i < tiles.Count - 1; i++)
            {
                var handleObject = Instantiate(_handlePrefab, tiles[i].transform);
                handleObject.name = "TransitionHandle" + i;
                handleObject.SetActive(_handlesShown);
                var handle = handleObject.GetComponent<TransitionHandleController>() ?? handleObject.AddComponent<TransitionHandleController>();
                int index = i;
                var toggle = handle.Toggle ?? handleObject.GetComponent<Toggle>();
                toggle?.onValueChanged.AddListener(isOn => OnHandleToggled(index, isOn));
                _handles.Add(handle);
            }
            RefreshIcons();
            RefreshToggles();
            _lifecycle?.NotifyRedrawn();
        }

        public void ShowAllHandles()
        {
            SetHandlesShown(true);
        }

        public void HideAllHandles()
        {
            SetHandlesShown(false);
        }

        public void DestroyAllHandles()
        {
            foreach (var handle in _handles)
            {
                if (handle != null)
                {
                    Destroy(handle.gameObject);
                }
            }
            _handles.Clear();
        }

        public void ClearSelection()
        {
            _selection?.Clear();
        }

        public void SelectTransition(int index)
        {
            _selection?.Select(index);
        }

        public void SelectAllTransitions()
        {
            var all = new List<int>();
            for (int i = 0; i < TransitionCount; i++)
            {
                all.Add(i);
            }
            _selection?.SelectMultiple(all);
        }

        public void SelectAnimationGroupTransitions(int startStepIndex, int endStepIndex)
        {
            var indices = new List<int>();
            for (int i = startStepIndex; i < endStepIndex && i < TransitionCount; i++)
            {
                indices.Add(i);
            }
            _selection?.SelectMultiple(indices);
        }

        public void DoPunchScaleOnHandles(List<int> transitionIndices)
        {
            if (transitionIndices == null)
            {
                return;
            }
            foreach (int index in transitionIndices)
            {
                if (index >= 0 && index < _handles.Count && _handles[index] != null)
                {
                    _handles[index].DoPunchScale();
                    _handles[index].DoPunchBorderColor(Color.green);
                }
            }
        }

        // A step inserted at `stepIndex`: the transitions from there on move one place right.
        public void ReconcileStepInsertion(int stepIndex)
        {
            Remap(StepCount, i => i >= stepIndex ? i + 1 : i);
        }

        // The step's own transition goes with it (the one before it when it is the last step).
        public void ReconcileStepDeletion(int stepIndex)
        {
            int count = StepCount;
            int removed = stepIndex >= count - 1 ? stepIndex - 1 : stepIndex;
            Remap(count, i => i == removed ? -1 : i > removed ? i - 1 : i);
        }

        // A moved step keeps the transition leaving it.
        public void ReconcileStepMove(int fromIndex, int toIndex)
        {
            int count = StepCount;
            Remap(count, i =>
            {
                int moved = i == fromIndex ? toIndex
                    : fromIndex < toIndex && i > fromIndex && i <= toIndex ? i - 1
                    : fromIndex > toIndex && i >= toIndex && i < fromIndex ? i + 1
                    : i;
                return moved < count - 1 ? moved : -1;
            });
        }

        // Called once the steps are reversed: the transition from step i to i + 1 becomes the one from
        // count - 2 - i to count - 1 - i.
        public void ReconcileStepReversal()
        {
            int count = StepCount;
            Remap(count, i => count - 2 - i);
        }

        private int StepCount => JigSingleton<StageManager>.Instance != null ? JigSingleton<StageManager>.Instance.StageCount : 0;

        private int TransitionCount => Mathf.Max(0, StepCount - 1);

        private static Dictionary<string, TransitionData> Overrides =>
            JigSingleton<DataManager>.Instance != null ? JigSingleton<DataManager>.Instance.JigData?.JigStageData?.TransitionOverrides : null;

        // Moves each transition's settings to its new index (-1 drops them).
        private void Remap(int stepCount, Func<int, int> map)
        {
            var overrides = Overrides;
            if (overrides != null)
            {
                var moved = new Dictionary<string, TransitionData>();
                for (int i = 0; i < stepCount; i++)
                {
                    string key = TransitionData.KeyForIndex(i);
                    if (!overrides.TryGetValue(key, out var data))
                    {
                        continue;
                    }
                    overrides.Remove(key);
                    int target = map(i);
                    if (target >= 0)
                    {
                        moved[TransitionData.KeyForIndex(target)] = data;
                    }
                }
                foreach (var pair in moved)
                {
                    overrides[pair.Key] = pair.Value;
                }
            }
            _selection?.Clear();
            _lifecycle?.NotifyDataChanged();
        }

        private void OnHandleToggled(int index, bool isOn)
        {
            if (_selection == null)
            {
                return;
            }
            if (isOn)
            {
                _selection.Select(index);
            }
            else if (_selection.SelectedIndex == index && !_selection.IsMultiSelecting)
            {
                _selection.Clear();
            }
        }

        private void SetHandlesShown(bool shown)
        {
            _handlesShown = shown;
            foreach (var handle in _handles)
            {
                if (handle != null)
                {
                    handle.gameObject.SetActive(shown);
                }
            }
        }

        private void RefreshToggles()
        {
            for (int i = 0; i < _handles.Count; i++)
            {
                var toggle = _handles[i] != null ? _handles[i].Toggle : null;
                if (toggle == null)
                {
                    continue;
                }
                bool selected = _selection != null &&
                                (_selection.IsMultiSelecting ? _selection.MultiSelectedIndices.Contains(i) : _selection.SelectedIndex == i);
                toggle.SetIsOnWithoutNotify(selected);
            }
        }

        private void RefreshIcons()
        {
            var overrides = Overrides;
            for (int i = 0; i < _handles.Count; i++)
            {
                var icon = _handles[i] != null ? _handles[i].IconController : null;
                if (icon != null)
                {
                    icon.SetAutoplay(TransitionData.Resolve(overrides, i)?.Trigger == "autoplay");
                }
            }
        }
    }
}
