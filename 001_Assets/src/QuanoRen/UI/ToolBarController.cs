using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// The floating toolbar beside the selected element: its tool buttons, the colour picker, the
    /// replicate panel, the text box tool's edit panel and the flower menu. It follows the element it is shown for.
    /// </summary>
    public class ToolBarController : MonoBehaviour
    {
        [Flags]
        public enum ToolbarSettings
        {
            None = 0,
            Pinned = 1
        }

        [SerializeField] private ColorPickerController _colorPickerController;
        [SerializeField] private ReplicatePanelController _replicatePanelController;
        [SerializeField] private TextEditPanelController _textEditPanelController;
        [SerializeField] private SimpleToggleV2 _colour;
        [SerializeField] private Toggle _lassoAddButton;
        [SerializeField] private Toggle _lassoRemoveButton;
        [SerializeField] private Button _multiSelectButton;
        [SerializeField] private Button _groupStateButton;
        [SerializeField] private Button _parentingButton;
        [SerializeField] private Button _lockButton;
        [SerializeField] private Toggle[] _toolButtons = Array.Empty<Toggle>();
        [SerializeField] private Color _modelColor = new Color(0.2f, 0.6f, 1f);
        [SerializeField] private Color _partColor = new Color(1f, 0.6f, 0.2f);
        [SerializeField] private float _subPanelOffset = 16f;

        private Toggle _lastUsedButton;
        private bool _isMultiSelecting;

        public ColorPickerController ColorPickerController => _colorPickerController;
        public ReplicatePanelController ReplicatePanelController => _replicatePanelController;
        public SimpleToggleV2 Colour => _colour;
        public Toggle LassoAddButton => _lassoAddButton;
        public Toggle LassoRemoveButton => _lassoRemoveButton;
        public Button MultiSelectButton => _multiSelectButton;
        public Button GroupStateButton => _groupStateButton;
        public Color ModelColor => _modelColor;
        public Color PartColor => _partColor;
        public float SubPanelOffset => _subPanelOffset;
        public ToolbarSettings Settings { get; private set; }
        public RectTransform Rect => transform as RectTransform;
        public GameObject Target { get; private set; }
        public FlowerMode? CurrentFlower { get; private set; }
        public bool IsParentingIconOn { get; private set; }

        private void Awake()
        {
            foreach (var toggle in _toolButtons)
            {
                var button = toggle;
                button.onValueChanged.AddListener(isOn =>
                {
                    if (isOn)
                    {
                        _lastUsedButton = button;
                    }
                });
            }
        }

        public void Show(GameObject target)
        {
            Target = target;
            gameObject.SetActive(true);
            SetLayout();
            SetLockButtonState();
        }

        public void Hide()
        {
            TurnOffAllTools();
            gameObject.SetActive(false);
        }

        /// <summary>Lets go of the element it was shown for, as when that element is destroyed.</summary>
        public void Detach()
        {
            Target = null;
            Hide();
        }

        public void Reset()
        {
            Target = null;
            _lastUsedButton = null;
            _isMultiSelecting = false;
            CurrentFlower = null;
            Hide();
        }

        public void RefreshIfVisible()
        {
            if (gameObject.activeInHierarchy)
            {
                SetLayout();
                SetLockButtonState();
            }
        }

        public void SetLayout()
        {
            var selection = JigSingleton<SelectionManager>.Instance;
            int count = selection != null ? selection.SelectedElements.Count : 0;
            _multiSelectButton.interactable = count > 0;
            SetGroupStateButton();
        }

        public void SetGroupStateButton()
        {
            var selection = JigSingleton<SelectionManager>.Instance;
            _groupStateButton.interactable = selection != null && selection.SelectedElements.Count > 1;
        }

        public void SetLockButtonState()
        {
            _lockButton.interactable = Target != null;
        }

        public void SetParentingButtonIcon(bool isParenting)
        {
            IsParentingIconOn = isParenting;
        }

        public void SetIsMultiSelecting(bool isMultiSelecting)
        {
            _isMultiSelecting = isMultiSelecting;
            if (!isMultiSelecting)
            {
                _lassoAddButton.isOn = false;
                _lassoRemoveButton.isOn = false;
            }
        }

        public bool IsGroupMode()
        {
            return _isMultiSelecting || _lassoAddButton.isOn || _lassoRemoveButton.isOn;
        }

        public bool IsOnLeftSide()
        {
            return transform.position.x < Screen.width / 2f;
        }

        public void TogglePin(bool pinned)
        {
            Settings = pinned ? Settings | ToolbarSettings.Pinned : Settings & ~ToolbarSettings.Pinned;
            PlayerPrefs.SetInt("toolbarPinned", pinned ? 1 : 0);
        }

        public void TurnOffAllTools()
        {
            foreach (var toggle in _toolButtons)
            {
                toggle.SetIsOnWithoutNotify(false);
            }

            _colour.SetIsOnWithoutNotify(false);
            _textEditPanelController.gameObject.SetActive(false);
            CurrentFlower = null;
        }

        public void SelectLastUsedButton(bool notify)
        {
            if (_lastUsedButton == null)
            {
                return;
            }

            if (notify)
            {
                _lastUsedButton.isOn = true;
            }
            else
            {
                _lastUsedButton.SetIsOnWithoutNotify(true);
            }
        }

        public void ShowFlower(FlowerMode mode)
        {
            gameObject.SetActive(true);
            _replicatePanelController.Show(mode);
            CurrentFlower = mode;
        }

        public void ToggleColourPicker()
        {
            _colour.isOn = !_colour.isOn;
            _colorPickerController.gameObject.SetActive(_colour.isOn);
        }

        public void SelectTextBoxTool()
        {
            JigSingleton<GameManager>.Instance.CurrentTool = "TextBox";
            _textEditPanelController.gameObject.SetActive(true);
        }

        public void OnClickParentingButton()
        {
            JigSingleton<GameManager>.Instance.IsParenting = !JigSingleton<GameManager>.Instance.IsParenting;
            SetParentingButtonIcon(JigSingleton<GameManager>.Instance.IsParenting);
        }

        public void OnClickBreakParentButton()
        {
            var selection = JigSingleton<SelectionManager>.Instance;
            if (selection == null || selection.SelectedElement == null)
            {
                return;
            }

            selection.SelectedElement.transform.SetParent(JigSingleton<GameManager>.Instance.RootParent.transform, true);
            SetParentingButtonIcon(false);
            RefreshIfVisible();
        }
    }
}
