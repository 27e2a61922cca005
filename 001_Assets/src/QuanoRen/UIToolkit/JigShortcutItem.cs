using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// One row of the keyboard shortcuts sheet: an icon, the action label and a pill per key.
    /// </summary>
    [UxmlElement]
    public partial class JigShortcutItem : VisualElement
    {
        private const string USS_BASE = "jig-shortcut-item";
        private const string USS_ICON = "jig-shortcut-item__icon";
        private const string USS_LABEL = "jig-shortcut-item__label";
        private const string USS_KEYS = "jig-shortcut-item__keys";
        private const string USS_KEY = "jig-shortcut-item__key";

        private readonly Label _label;
        private readonly VisualElement _keys;

        public JigShortcutItem()
        {
            AddToClassList(USS_BASE);
            pickingMode = PickingMode.Ignore;

            Add(new JigIcon(USS_ICON));

            _label = new Label { name = "Label" };
            _label.AddToClassList(USS_LABEL);
            Add(_label);

            _keys = new VisualElement { name = "Keys" };
            _keys.AddToClassList(USS_KEYS);
            Add(_keys);
        }

        [UxmlAttribute]
        public string Text
        {
            get => _label.text;
            set => _label.text = value;
        }

        public void SetKeys(string[] keys)
        {
            _keys.Clear();
            foreach (string key in keys)
            {
                var pill = new Label(key);
                pill.AddToClassList(USS_KEY);
                _keys.Add(pill);
            }
        }
    }
}
