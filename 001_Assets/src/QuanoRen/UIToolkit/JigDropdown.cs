using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A drop-down list: a field showing the chosen option (or the placeholder) that opens a menu of
    /// options. Choosing an option raises <see cref="OnSelectionChanged"/>; a disabled option can't be
    /// chosen, and a feature-gated one raises <see cref="OnFeatureGateClicked"/> instead.
    /// <see cref="SelectOption"/> sets the choice from code without raising anything.
    /// </summary>
    [UxmlElement]
    public partial class JigDropdown : VisualElement
    {
        private const string USS_BASE = "jig-dropdown";
        private const string USS_OPEN = "jig-dropdown--open";
        private const string USS_FIELD = "jig-dropdown__field";
        private const string USS_VALUE = "jig-dropdown__value";
        private const string USS_PLACEHOLDER = "jig-dropdown__value--placeholder";
        private const string USS_MENU = "jig-dropdown__menu";
        private const string USS_OPTION = "jig-dropdown__option";
        private const string USS_OPTION_SELECTED = "jig-dropdown__option--selected";
        private const string USS_OPTION_DISABLED = "jig-dropdown__option--disabled";
        private const string USS_OPTION_GATED = "jig-dropdown__option--gated";

        private class Option
        {
            public string Text;
            public bool Disabled;
            public bool FeatureGated;
            public Button Element;
        }

        private readonly Button _field;
        private readonly Label _value;
        private readonly VisualElement _menu;
        private readonly List<Option> _options = new List<Option>();
        private string _placeholder = string.Empty;

        public event Action<int> OnSelectionChanged;
        public event Action<int> OnFeatureGateClicked;

        public int SelectedIndex { get; private set; } = -1;

        public string SelectedText => SelectedIndex >= 0 ? _options[SelectedIndex].Text : null;

        public int OptionCount => _options.Count;

        public bool IsOpen => _menu.style.display.value != DisplayStyle.None;

        public JigDropdown()
        {
            AddToClassList(USS_BASE);

            _field = new Button { name = "Field" };
            _field.AddToClassList(USS_FIELD);
            _field.clicked += ToggleMenu;
            hierarchy.Add(_field);

            _value = new Label { name = "Value" };
            _value.AddToClassList(USS_VALUE);
            _field.Add(_value);

            _menu = new VisualElement { name = "Menu" };
            _menu.AddToClassList(USS_MENU);
            _menu.style.display = DisplayStyle.None;
            hierarchy.Add(_menu);

            RefreshValue();
        }

        [UxmlAttribute]
        public string Placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value ?? string.Empty;
                RefreshValue();
            }
        }

        public void SetOptions(List<string> options)
        {
            _options.Clear();
            _menu.Clear();
            SelectedIndex = -1;

            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var option = new Option { Text = options[i] };
                option.Element = new Button(() => OnOptionClicked(index)) { name = "Option" + i, text = options[i] };
                option.Element.AddToClassList(USS_OPTION);
                _menu.Add(option.Element);
                _options.Add(option);
            }

            RefreshValue();
        }

        /// <summary>Chooses an option from code, without raising <see cref="OnSelectionChanged"/>; -1 clears.</summary>
        public void SelectOption(int index)
        {
            SelectedIndex = index >= 0 && index < _options.Count ? index : -1;
            RefreshValue();
        }

        /// <summary>Clears the choice, so the placeholder shows; the options stay.</summary>
        public new void Clear()
        {
            SelectOption(-1);
            Close();
        }

        public void SetOptionDisabled(int index, bool disabled)
        {
            if (index < 0 || index >= _options.Count)
            {
                return;
            }

            _options[index].Disabled = disabled;
            _options[index].Element.EnableInClassList(USS_OPTION_DISABLED, disabled);
        }

        public void SetOptionFeatureGated(int index, bool gated)
        {
            if (index < 0 || index >= _options.Count)
            {
                return;
            }

            _options[index].FeatureGated = gated;
            _options[index].Element.EnableInClassList(USS_OPTION_GATED, gated);
        }

        public void Open()
        {
            if (_options.Count == 0 || !enabledInHierarchy)
            {
                return;
            }

            _menu.style.display = DisplayStyle.Flex;
            AddToClassList(USS_OPEN);
        }

        public void Close()
        {
            _menu.style.display = DisplayStyle.None;
            RemoveFromClassList(USS_OPEN);
        }

        private void ToggleMenu()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        private void OnOptionClicked(int index)
        {
            Option option = _options[index];
            if (option.FeatureGated)
            {
                Close();
                OnFeatureGateClicked?.Invoke(index);
                return;
            }

            if (option.Disabled)
            {
                return;
            }

            Close();
            if (index == SelectedIndex)
            {
                return;
            }

            SelectOption(index);
            OnSelectionChanged?.Invoke(index);
        }

        private void RefreshValue()
        {
            bool hasSelection = SelectedIndex >= 0;
            _value.text = hasSelection ? _options[SelectedIndex].Text : _placeholder;
            _value.EnableInClassList(USS_PLACEHOLDER, !hasSelection);

            for (int i = 0; i < _options.Count; i++)
            {
                _options[i].Element.EnableInClassList(USS_OPTION_SELECTED, i == SelectedIndex);
            }
        }
    }
}
