using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Splits a root element into one full-size layer per <see cref="UILayer"/>, stacked in order,
    /// so menus always draw over panels and popups over menus.
    /// </summary>
    public class UILayerService
    {
        private readonly Dictionary<UILayer, VisualElement> _layers = new Dictionary<UILayer, VisualElement>();

        public VisualElement Root { get; }

        public UILayerService(VisualElement root)
        {
            Root = root;
            foreach (UILayer layer in Enum.GetValues(typeof(UILayer)))
            {
                var element = new VisualElement { name = "Layer-" + layer, pickingMode = PickingMode.Ignore };
                element.AddToClassList("ui-layer");
                root.Add(element);
                element.StretchToParentSize();
                _layers[layer] = element;
            }
        }

        public VisualElement GetLayer(UILayer layer)
        {
            return _layers[layer];
        }

        public void Add(VisualElement element, UILayer layer)
        {
            _layers[layer].Add(element);
        }
    }
}
