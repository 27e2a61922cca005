using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// The right-click menu: one item per option, shown at the pointer; choosing an item runs it and closes the menu.
    /// </summary>
    public class ContextMenuPanel : VisualElement
    {
        private readonly VisualTreeAsset _itemUXML;
        private readonly VisualElement _items;

        public bool IsOpen => style.display == DisplayStyle.Flex;

        public ContextMenuPanel(VisualTreeAsset uxml, VisualTreeAsset itemUXML)
        {
            _itemUXML = itemUXML;
            uxml?.CloneTree(this);
            _items = this.Q<VisualElement>("Items") ?? this;
            style.position = Position.Absolute;
            style.display = DisplayStyle.None;
        }

        public void Populate(ContextOption[] options)
        {
            _items.Clear();
            foreach (var option in options)
            {
                var item = new Button { name = option.Label, text = option.Label };
                var chosen = option;
                item.clicked += () =>
                {
                    Close();
                    chosen.Action?.Invoke();
                };
                _items.Add(item);
            }
        }

        public void ShowAt(Vector2 position)
        {
            style.left = position.x;
            style.top = position.y;
            style.display = DisplayStyle.Flex;
            BringToFront();
        }

        public void Close()
        {
            style.display = DisplayStyle.None;
        }
    }
}
