using UnityEngine;

namespace QuanoRen.UI
{
    // The colour picker's members that name cluster types (folded into ColorPickerController.cs when the cluster joins).
    public partial class ColorPickerController
    {
        [SerializeField] private TexturePanelController _texturePanelController;
        [SerializeField] private SwitchButton _materialSwitchButton;

        public TexturePanelController TexturePanelController => _texturePanelController;

        public SwitchButton MaterialSwitchButton => _materialSwitchButton;

        // Leaves the eyedropper mode of picking a colour from the model.
        public void StopPickingColor()
        {
            JigSingleton<GameManager>.Instance.IsPickingColor = false;
        }
    }
}
