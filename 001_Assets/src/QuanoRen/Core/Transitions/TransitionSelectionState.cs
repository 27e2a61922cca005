using System;
using System.Collections.Generic;

namespace QuanoRen.Core.Transitions
{
    // The transition handle(s) selected on the ribbon: one index, or several when multi-selecting. -1 is none.
    public class TransitionSelectionState
    {
        public event Action<int> SelectionChanged;
        public event Action<List<int>> MultiSelectionChanged;
        public event Action SelectionCleared;

        public int SelectedIndex { get; private set; } = -1;
        public List<int> MultiSelectedIndices { get; } = new List<int>();
        public bool IsMultiSelecting => MultiSelectedIndices.Count > 0;
        public bool HasSelection => SelectedIndex != -1 || IsMultiSelecting;

        public void Select(int index)
        {
            MultiSelectedIndices.Clear();
            SelectedIndex = index;
            SelectionChanged?.Invoke(index);
        }

        public void SelectMultiple(IEnumerable<int> indices)
        {
            MultiSelectedIndices.Clear();
            MultiSelectedIndices.AddRange(indices);
            MultiSelectedIndices.Sort();
            SelectedIndex = MultiSelectedIndices.Count > 0 ? MultiSelectedIndices[0] : -1;
            MultiSelectionChanged?.Invoke(MultiSelectedIndices);
        }

        public void Clear()
        {
            bool had = HasSelection;
            SelectedIndex = -1;
            MultiSelectedIndices.Clear();
            if (had)
            {
                SelectionCleared?.Invoke();
            }
        }
    }
}
