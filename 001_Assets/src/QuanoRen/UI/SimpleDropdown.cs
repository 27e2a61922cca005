using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    // One choice of a SimpleDropdown: its text and image, and whether it is disabled or for paid plans only.
    public class SimpleDropDownOption
    {
        public string Text;
        public Sprite Image;
        public bool Disabled;
        public bool ProOnly;

        public SimpleDropDownOption() { }

        public SimpleDropDownOption(string text, Sprite image = null)
        {
            Text = text;
            Image = image;
        }
    }

    // The choices of a SimpleDropdown.
    public class SimpleDropdownOptionList
    {
        public List<SimpleDropDownOption> Options = new List<SimpleDropDownOption>();

        public SimpleDropdownOptionList() { }

        public SimpleDropdownOptionList(IEnumerable<SimpleDropDownOption> options) => Options.AddRange(options);

        public void Add(SimpleDropDownOption option) => Options.Add(option);
    }

    // The app's dropdown: its options come from JigOptions (with disabled and paid-only ones), a disabled option cannot
    // be chosen, and Validate says whether an option is chosen; its state transitions follow uGUI's and the app's states.
    public class SimpleDropdown : TMP_Dropdown
    {
        [SerializeField] private SelectableStateTransition[] _transitions = new SelectableStateTransition[0];
        [SerializeField] private TMP_Text _statusText;
        [SerializeField] private string _requiredMessage = "Please select an option";

        public SimpleDropdownOptionList JigOptions = new SimpleDropdownOptionList();

        public SelectableStateTransition.SelectionState CurrentState { get; private set; }

        private SelectableStateTransition.SelectionState? _forcedState;

        protected override void Awake()
        {
            base.Awake();
            onValueChanged.AddListener(index =>
            {
                var option = GetJigOption(index);
                if (option != null && option.Disabled && value == index) SetValueWithoutNotify(-1); // unless the owner has set it back
            });
        }

        public SimpleDropDownOption GetJigOption(int index) =>
            JigOptions != null && index >= 0 && index < JigOptions.Options.Count ? JigOptions.Options[index] : null;

        // Rebuilds the shown options from JigOptions.
        public void RefreshOptionsFromJigOptions()
        {
            options.Clear();
            if (JigOptions != null)
            {
                foreach (var option in JigOptions.Options) options.Add(new OptionData(option.Text, option.Image));
            }
            if (value >= options.Count) SetValueWithoutNotify(options.Count - 1);
            RefreshShownValue();
        }

        public InputValidationResult Validate()
        {
            var option = GetJigOption(value);
            var result = new InputValidationResult { success = value >= 0 && value < options.Count && (option == null || !option.Disabled) };
            if (!result.success) result.message = _requiredMessage;
            SetState(result.success ? SelectableStateTransition.SelectionState.Normal : SelectableStateTransition.SelectionState.Failure, false, result.message);
            return result;
        }

        public void SetState(SelectableStateTransition.SelectionState state, bool instant = false, string message = "")
        {
            _forcedState = state == SelectableStateTransition.SelectionState.Normal ? null : state;
            if (_statusText != null)
            {
                _statusText.text = message ?? "";
                _statusText.gameObject.SetActive(!string.IsNullOrEmpty(message));
            }
            ApplyTransitions(state, instant);
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            ApplyTransitions(_forcedState ?? (SelectableStateTransition.SelectionState)(int)state, instant);
        }

        void ApplyTransitions(SelectableStateTransition.SelectionState state, bool instant)
        {
            CurrentState = state;
            foreach (var transition in _transitions)
            {
                if (transition != null) transition.SetState(state, instant);
            }
        }
    }
}
