using System;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    // Shows one string of its text per selection state (say "Saving..." while loading).
    public class SelectableTextStateTransition : SelectableStateTransition
    {
        [Flags]
        public enum TextStateFlags
        {
            None = 0,
            Normal = 1 << 0,
            Highlighted = 1 << 1,
            Pressed = 1 << 2,
            Selected = 1 << 3,
            Disabled = 1 << 4,
            Loading = 1 << 5,
            Success = 1 << 6,
            Failure = 1 << 7
        }

        [SerializeField] private TMP_Text _text;
        [SerializeField] private string[] _stateStrings = new string[8];

        public string GetString(SelectionState state) => _stateStrings[(int)state];

        // Sets the string of every state except those flagged.
        public void SetStringExcept(string text, TextStateFlags except)
        {
            foreach (SelectionState state in Enum.GetValues(typeof(SelectionState)))
            {
                if ((except & ToFlag(state)) == 0) _stateStrings[(int)state] = text;
            }
            DoStateTransition(CurrentState, true);
        }

        static TextStateFlags ToFlag(SelectionState state) => (TextStateFlags)(1 << (int)state);

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            if (_stateStrings.Length < 8) Array.Resize(ref _stateStrings, 8);
            if (_text == null) _text = GetComponent<TMP_Text>();
            var value = _stateStrings[(int)state];
            if (_text != null && !string.IsNullOrEmpty(value)) _text.text = value;
        }
    }
}
