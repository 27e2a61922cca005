using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>The row views the advanced tools panel builds its material properties from.</summary>
    [Serializable]
    public class MaterialRowTemplates
    {
        [SerializeField] private VisualTreeAsset _materialSliderRowUXML;
        [SerializeField] private VisualTreeAsset _materialColorRowUXML;
        [SerializeField] private VisualTreeAsset _materialTextureRowUXML;

        public VisualTreeAsset SliderRow => _materialSliderRowUXML;
        public VisualTreeAsset ColorRow => _materialColorRowUXML;
        public VisualTreeAsset TextureRow => _materialTextureRowUXML;

        public bool IsAssigned => SliderRow != null && ColorRow != null && TextureRow != null;
    }
}
