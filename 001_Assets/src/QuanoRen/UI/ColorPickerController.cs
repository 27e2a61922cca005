using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // The element colour picker of the tool bar, with its colour and material tabs; remembers the colour last picked.
    public class ColorPickerController : MonoBehaviour
    {
        public static Color LastPickedColor { get; set; } = Color.white;

        [SerializeField] private ScrollRect _materialTabScrollRect;
        [SerializeField] private GameObject _colorTab;
        [SerializeField] private GameObject _materialTab;
        // The ids of the materials the material tab lists, top to bottom.
        [SerializeField] private List<int> _materialIds = new List<int>();

        // Raised when a new material is set on the selection.
        public event Action OnNewMaterialSet;

        public ScrollRect MaterialTabScrollRect => _materialTabScrollRect;

        public bool IsMaterialTabShown => _materialTab != null && _materialTab.activeSelf;

        public void OnMaterialButtonClicked() => ShowTab(true);

        public void OnColorButtonClicked() => ShowTab(false);

        void ShowTab(bool material)
        {
            if (_materialTab != null) _materialTab.SetActive(material);
            if (_colorTab != null) _colorTab.SetActive(!material);
        }

        public void SetMaterialIds(IEnumerable<int> materialIds)
        {
            _materialIds.Clear();
            _materialIds.AddRange(materialIds);
        }

        // The vertical normalized scroll position (1 at the top) that brings the material into view; 1 if not listed.
        public float GetMaterialScrollValuePos(int materialId)
        {
            int index = _materialIds.IndexOf(materialId);
            if (index < 0 || _materialIds.Count < 2) return 1f;
            return 1f - (float)index / (_materialIds.Count - 1);
        }

        public void NotifyNewMaterialSet() => OnNewMaterialSet?.Invoke();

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
