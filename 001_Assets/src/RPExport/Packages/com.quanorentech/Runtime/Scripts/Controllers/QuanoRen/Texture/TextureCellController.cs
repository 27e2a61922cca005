using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

namespace QuanoRen
{
    /// <summary>
    /// Controller for Texture Cell UI
    /// </summary>
    public class TextureCellController : MonoBehaviour
    {
        /// <summary>
        /// Reference to this selectable texture type for this cell
        /// </summary>
        public string TextureType { get; private set; }

        /// <summary>
        /// Reference to the upload button in the panel
        /// </summary>
        [SerializeField]
        private Button _uploadButton;

        /// <summary>
        /// The label indicating the type of texture that is selected to be uploaded
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI _typeLabel;

        /// <summary>
        /// Reference to the image that was selected
        /// </summary>
        [SerializeField]
        private RawImage _image;

        /// <summary>
        /// Reference to the image that was selected
        /// </summary>
        public RawImage Image => _image;

        /// <summary>
        /// The label indicating the file path the image that was uploaded
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI _fileNameLabel;

        /// <summary>
        /// The label indicating the file path the image that was uploaded
        /// </summary>
        public TextMeshProUGUI FileNameLabel => _fileNameLabel;

        /// <summary>
        /// Reference to remove button to clear the image
        /// </summary>
        [SerializeField]
        private Button _removeButton;

        /// <summary>
        /// Reference to remove button to clear the image
        /// </summary>
        public Button RemoveButton => _removeButton;

        /// <summary>
        /// Reference to add icon shown on button when there is no texture uploaded
        /// </summary>
        [SerializeField]
        private GameObject _addIcon;

        /// <summary>
        /// Reference to add icon shown on button when there is no texture uploaded
        /// </summary>
        public GameObject AddIcon => _addIcon;

        /// <summary>
        /// Tells if this texture is same as others
        /// </summary>
        public bool SameTexture { get; set; }

        /// <summary>
        /// Sets up this controller for this texturetype
        /// </summary>
        /// <param name="textureType">Texture type</param>
        public void SetForType(string textureType, UnityAction onUploadButtonClicked, UnityAction onRemoveButtonClicked,
            string displayName = null)
        {
            TextureType = textureType;
            if (!displayName.IsNullOrEmpty())
            {
                _typeLabel.text = displayName;
            }
            else
            {
                _typeLabel.text = textureType;
            }

            _uploadButton.onClick.AddListener(onUploadButtonClicked);
            RemoveButton.onClick.AddListener(onRemoveButtonClicked);
        }
    }
}
