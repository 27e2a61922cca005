using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>A material texture property's cell: its name and a preview of the texture.</summary>
    public class TexturePropertyCellController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _description;
        [SerializeField] private RawImage _preview;

        public MaterialPropertyControlTexture Control { get; private set; }

        public void Init(MaterialPropertyControlTexture control)
        {
            Control = control;
            _description.text = control.CurrentTextureType;
            control.TryGetTexture(out var texture, out _);
            _preview.texture = texture;
        }
    }
}
