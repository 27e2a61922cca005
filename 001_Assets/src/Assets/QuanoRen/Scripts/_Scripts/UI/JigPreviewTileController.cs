/*
 * Holds one example tile's preview data. When the SimpleToggle on the same object turns on, it
 * passes the tile's image sprite, background color, QR sprite, id and use case to the handler
 * assigned to OnJigTileSelected.
 */
using SVGImporter;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class JigPreviewTileController : MonoBehaviour
    {
        [SerializeField] private Image _image;
        [SerializeField] private SVGImage _backgroundImage;
        [SerializeField] private Sprite _qrCode;
        [SerializeField] private string _jigId;
        [SerializeField] private string _usecase;

        private SimpleToggle _toggle;

        public JigTileSelectedDelegate OnJigTileSelected;

        private void Awake()
        {
            _toggle = GetComponent<SimpleToggle>();
            _toggle.onValueChanged.AddListener(OnValueChanged);
        }

        public void OnValueChanged(bool isOn)
        {
            // Only the switch to on is reported. Turning off, as when a toggle group moves the
            // selection to another tile, raises nothing.
            if (isOn)
            {
                OnJigTileSelected(_image.sprite, _backgroundImage.color, _qrCode, _jigId, _usecase);
            }
        }

        public delegate void JigTileSelectedDelegate(Sprite heroSprite, Color backgroundColor, Sprite qrCode, string jigId, string usecase);
    }
}
