using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>A texture material property: a preview of the texture and its name.</summary>
    public class MaterialTextureRow : MaterialPropertyRow
    {
        public MaterialTextureRow(VisualTreeAsset template, string label, MaterialPropertyControlTexture control)
            : base(template, label)
        {
            var preview = this.Q<VisualElement>("Preview");
            var textureName = this.Q<Label>("TextureName");

            control.TryGetTexture(out Texture texture, out _);
            if (preview != null)
            {
                preview.style.backgroundImage = texture is Texture2D texture2D
                    ? new StyleBackground(texture2D)
                    : new StyleBackground(StyleKeyword.None);
            }

            if (textureName != null)
            {
                textureName.text = texture != null ? texture.name : "None";
            }
        }
    }
}
