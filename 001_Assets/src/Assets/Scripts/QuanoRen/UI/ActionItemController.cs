/*
 * Shows one configured action as a row in the action panel. Show stores the action, the panel and
 * the target element, activates the row and calls UpdateView. UpdateView either collapses the row
 * to a "Multiple actions" label or fills the icon, name, value, tooltip and colours from the
 * action. The Edit handler hides the row and moves the panel to ACTION_PENDING, so Show must have
 * run first. Empty Selectable overrides turn off selection.
 */
using QuanoRen.Actions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class ActionItemController : Selectable
    {
        [SerializeField]
        private Image _icon;

        [SerializeField]
        private TextMeshProUGUI _actionLabel;

        [SerializeField]
        private TextMeshProUGUI _valueLabel;

        [SerializeField]
        private Tooltip _valueLabelTooltip;

        [SerializeField]
        private TextMeshProUGUI _editLink;

        [Header("Sprites")]
        [SerializeField]
        private Sprite _goToStepIcon;

        [SerializeField]
        private Sprite _goToUrlIcon;

        private JigActionBase _currentJigAction;
        private AdvancedActionPanelController _actionPanelController;
        private JigElement _targetJigElement;

        public void Show(JigActionBase jigAction, AdvancedActionPanelController actionPanel, JigElement targetJigElement, bool mismatch)
        {
            _currentJigAction = jigAction;
            _actionPanelController = actionPanel;
            _targetJigElement = targetJigElement;

            gameObject.SetActive(true);

            // Must run after the fields are set, because UpdateView reads _currentJigAction.
            UpdateView(mismatch);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void UpdateView(bool mismatch)
        {
            // A mismatch ignores the stored action and hides the icon and value. With no mismatch
            // and a null action nothing is changed, so the row keeps what it showed before.
            if (mismatch)
            {
                _icon.gameObject.SetActive(false);
                _valueLabel.gameObject.SetActive(false);
                _actionLabel.text = "Multiple actions";
            }
            else
            {
                if (_currentJigAction != null)
                {
                    _icon.gameObject.SetActive(true);
                    _valueLabel.gameObject.SetActive(true);
                    _actionLabel.text = _currentJigAction.DisplayName;
                    _valueLabel.text = _currentJigAction.DisplayValue;

                    // Only URL and jig actions get the link icon and an enabled long-form tooltip.
                    // Every other type, GoToStageAction included, gets the step icon with the
                    // tooltip off, because default is taken only after the typed cases fail,
                    // wherever it is placed.
                    switch (_currentJigAction)
                    {
                        case GoToStageAction _:
                        default:
                            _icon.sprite = _goToStepIcon;
                            _valueLabelTooltip.IsLongForm = false;
                            _valueLabelTooltip.enabled = false;
                            break;
                        case GoToUrlAction _:
                            _icon.sprite = _goToUrlIcon;
                            _valueLabelTooltip.IsLongForm = true;
                            _valueLabelTooltip.enabled = true;
                            break;
                        case GoToJigAction _:
                            _icon.sprite = _goToUrlIcon;
                            _valueLabelTooltip.IsLongForm = true;
                            _valueLabelTooltip.enabled = true;
                            break;
                    }
                    _valueLabelTooltip.SetText(_currentJigAction.Value, "");

                    // Feature-gated actions get the first hex colour and all others the second. If
                    // HexToColor yields null, the ?? below uses black for all three elements.
                    var actionTextColor = _currentJigAction.IsFeatureGatedForCurrentTenant
                        ? JigUtilities.HexToColor("B2B7C2")
                        : JigUtilities.HexToColor("3A4662");
                    _actionLabel.color = actionTextColor ?? Color.black;
                    _icon.color = actionTextColor ?? Color.black;
                    _valueLabel.color = actionTextColor ?? Color.black;
                }
            }
        }

        public void OnEditClicked()
        {
            Hide();
            // The panel reference comes from Show; the row hides itself and leaves the next step
            // to the panel's pending state.
            _actionPanelController.CurrentState = AdvancedActionPanelController.PanelState.ACTION_PENDING;
        }

        #region Selectable

        /// <summary>
        /// These empty overrides keep the row from becoming the EventSystem's selected object, even
        /// though it derives from Selectable.
        /// </summary>
        public override void Select()
        {
            // Do nothing
        }

        public override void OnSelect(BaseEventData eventData)
        {
            // Do nothing
        }

        #endregion Selectable
    }
}
