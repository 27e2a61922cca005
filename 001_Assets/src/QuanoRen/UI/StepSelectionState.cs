/*
 * Tracks a single focused step index plus an optional multi-selection of indices, with cached min
 * and max bounds. Toggling, range extension, select-all and select-range build the
 * multi-selection, while SetFocus, Clear and deletion collapse it. SelectionCleared is raised when
 * the selection drops to one index or none, and MultiSelectionChanged otherwise. The range methods
 * do nothing without a focused index (>= 0). OnStepDeleted should follow each removal so that
 * stored indices shift down and stay valid.
 */
using System;
using System.Collections.Generic;

namespace QuanoRen.UI
{
    public class StepSelectionState
    {
        public int FocusedIndex { get; private set; } = -1;
        /// <summary>
        /// Handlers of MultiSelectionChanged receive this same list instance, not a copy.
        /// </summary>
        public List<int> MultiSelectedIndices { get; private set; } = new List<int>();
        /// <summary>
        /// SelectionMin and SelectionMax are -1 whenever there is no multi-selection.
        /// </summary>
        public int SelectionMin { get; private set; } = -1;
        public int SelectionMax { get; private set; } = -1;
        public bool IsMultiSelecting { get; private set; }
        public bool HasMultiSelection => IsMultiSelecting && MultiSelectedIndices.Count > 1;

        public event Action<List<int>> MultiSelectionChanged;
        public event Action SelectionCleared;

        public void SetFocus(int index)
        {
            FocusedIndex = index;
            // Outside multi-select mode focus just moves, with no event raised.
            if (IsMultiSelecting)
            {
                MultiSelectedIndices.Clear();
                IsMultiSelecting = false;
                SelectionMin = -1;
                SelectionMax = -1;
                SelectionCleared?.Invoke();
            }
        }

        public void ToggleInSelection(int index)
        {
            // Toggling the focused step while not multi-selecting is ignored.
            if (!IsMultiSelecting && index == FocusedIndex)
                return;

            // The first toggle seeds the selection with the focused step: with focus 2, toggling 5
            // gives [2, 5].
            if (!IsMultiSelecting && FocusedIndex >= 0 && !MultiSelectedIndices.Contains(FocusedIndex))
                MultiSelectedIndices.Add(FocusedIndex);

            IsMultiSelecting = true;

            if (MultiSelectedIndices.Contains(index))
            {
                MultiSelectedIndices.Remove(index);
                // With no focus, toggling 3 twice goes [3] then [], which ends in Clear.
                if (MultiSelectedIndices.Count == 0)
                {
                    Clear();
                    return;
                }
                // A single remaining index is not a multi-selection: with [2, 5], toggling 5
                // leaves [2], which collapses and raises SelectionCleared.
                if (MultiSelectedIndices.Count == 1)
                {
                    MultiSelectedIndices.Clear();
                    IsMultiSelecting = false;
                    SelectionMin = -1;
                    SelectionMax = -1;
                    SelectionCleared?.Invoke();
                    return;
                }
            }
            else
            {
                MultiSelectedIndices.Add(index);
            }

            UpdateMinMax();
            MultiSelectionChanged?.Invoke(MultiSelectedIndices);
        }

        public void ExtendSelection(int toIndex)
        {
            if (FocusedIndex < 0) return;
            if (toIndex == FocusedIndex) return;

            // Unlike toggling, this replaces any earlier selection: with focus 4, extending to 1
            // gives [1, 2, 3, 4] with min 1 and max 4.
            int min = Math.Min(FocusedIndex, toIndex);
            int max = Math.Max(FocusedIndex, toIndex);

            MultiSelectedIndices.Clear();
            for (int i = min; i <= max; i++)
                MultiSelectedIndices.Add(i);

            IsMultiSelecting = true;
            SelectionMin = min;
            SelectionMax = max;

            MultiSelectionChanged?.Invoke(MultiSelectedIndices);
        }

        public void SelectAll(int count)
        {
            if (count < 2 || FocusedIndex < 0) return;
            // Returns early when the full range is already selected, so no redundant event is
            // raised.
            if (IsMultiSelecting && SelectionMin == 0 && SelectionMax == count - 1 && MultiSelectedIndices.Count == count) return;
            SelectRange(0, count - 1);
        }

        public void SelectRange(int min, int max)
        {
            // The check max <= min rejects one-index ranges, so a range always holds at least two
            // steps.
            if (min < 0 || max <= min || FocusedIndex < 0) return;

            MultiSelectedIndices.Clear();
            for (int i = min; i <= max; i++)
                MultiSelectedIndices.Add(i);

            IsMultiSelecting = true;
            SelectionMin = min;
            SelectionMax = max;

            MultiSelectionChanged?.Invoke(MultiSelectedIndices);
        }

        public void Clear()
        {
            if (_clearing) return;
            // When nothing is selected, Clear does nothing and raises no event.
            if (!IsMultiSelecting && MultiSelectedIndices.Count == 0) return;

            _clearing = true;
            MultiSelectedIndices.Clear();
            IsMultiSelecting = false;
            SelectionMin = -1;
            SelectionMax = -1;
            _clearing = false;

            SelectionCleared?.Invoke();
        }

        private bool _clearing;

        public void OnStepDeleted(int deletedIndex)
        {
            // Focus on the deleted step is dropped, and focus above it shifts down by one.
            if (FocusedIndex == deletedIndex)
                FocusedIndex = -1;
            else if (FocusedIndex > deletedIndex)
                FocusedIndex--;

            if (!IsMultiSelecting) return;

            // Walking backwards lets RemoveAt run without skipping the next element: [1, 3, 5]
            // with 3 deleted becomes [1, 4].
            for (int i = MultiSelectedIndices.Count - 1; i >= 0; i--)
            {
                if (MultiSelectedIndices[i] == deletedIndex)
                    MultiSelectedIndices.RemoveAt(i);
                else if (MultiSelectedIndices[i] > deletedIndex)
                    MultiSelectedIndices[i]--;
            }

            if (MultiSelectedIndices.Count <= 1)
            {
                MultiSelectedIndices.Clear();
                IsMultiSelecting = false;
                SelectionMin = -1;
                SelectionMax = -1;
                SelectionCleared?.Invoke();
            }
            else
            {
                UpdateMinMax();
                MultiSelectionChanged?.Invoke(MultiSelectedIndices);
            }
        }

        /// <summary>
        /// Toggled indices are unordered, so the bounds come from a full scan rather than from the
        /// ends of the list.
        /// </summary>
        private void UpdateMinMax()
        {
            if (MultiSelectedIndices.Count == 0)
            {
                SelectionMin = -1;
                SelectionMax = -1;
                return;
            }

            int min = MultiSelectedIndices[0];
            int max = MultiSelectedIndices[0];
            for (int i = 1; i < MultiSelectedIndices.Count; i++)
            {
                if (MultiSelectedIndices[i] < min) min = MultiSelectedIndices[i];
                if (MultiSelectedIndices[i] > max) max = MultiSelectedIndices[i];
            }

            SelectionMin = min;
            SelectionMax = max;
        }
    }
}
