/*
 * Binds one embed parameter from a server response to a row with a label, a switch and, for number
 * parameters, a text field. It writes user edits back into that same response object. Init fills
 * the row. The input field and switch events then update CurrentValue and IsSwitchedOn on the
 * response and refresh the tooltip. A cell can also gate other cells: after each switch change it
 * compares its own value with each dependent's dependsOnParam value, and it switches off and
 * disables those that do not match.
 */
using QuanoRen.Core.ServerResponse.EmbedTemplate;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SharingPanelEmbedCell : MonoBehaviour
    {
        [SerializeField]
        CanvasGroup _canvasGroup;
        [SerializeField]
        TMP_InputField _inputField;
        [SerializeField]
        Switch _switch;
        [SerializeField]
        TextMeshProUGUI _label;
        [SerializeField]
        Tooltip _tooltip;

        public EmbedJigResponse AssociatedJigResponse;

        /// <summary>
        /// Cells whose interactability follows this cell's value; null means there are none.
        /// </summary>
        public SharingPanelEmbedCell[] _dependentCells;

        public void Init(EmbedJigResponse response)
        {
            // A null response hides the row and leaves any previous AssociatedJigResponse in
            // place.
            if (response == null)
            {
                gameObject.SetActive(false);
                return;
            }

            AssociatedJigResponse = response;

            _inputField.gameObject.SetActive(response.valueType == "number");
            if (_inputField.gameObject.activeSelf)
            {
                _inputField.SetTextWithoutNotify(AssociatedJigResponse.CurrentValue);
            }
            _label.text = response.displayName;

            // The switch starts from defaultValue, not CurrentValue: "1" turns it on, while "0", a
            // negative number or text that fails to parse (leaving 0) turns it off.
            var isOn = 0;
            int.TryParse(AssociatedJigResponse.defaultValue, out isOn);
            _switch.SetIsOn(isOn > 0, doTransition: true);

            gameObject.SetActive(true);
        }

        public void SetDependentCells(SharingPanelEmbedCell[] cells)
        {
            _dependentCells = cells;
            // Applied at once so the dependents match this cell's current value before any user
            // change.
            UpdateDependentCells();
        }

        public void SetInteractable(bool interactable)
        {
            _canvasGroup.interactable = interactable;
            _switch.Interactable = interactable;
        }

        void UpdateDependentCells()
        {
            if (_dependentCells == null)
            {
                return;
            }
            foreach(var dependentCell in _dependentCells)
            {
                // A CurrentValue that does not parse counts as 0, so with dependsOnParam.value 1
                // and CurrentValue "abc" the dependent is switched off and disabled.
                int currentValue;
                int.TryParse(AssociatedJigResponse.CurrentValue, out currentValue);
                var isInteractable = currentValue == dependentCell.AssociatedJigResponse.dependsOnParam.value;
                if (!isInteractable)
                {
                    dependentCell.SwitchOff();
                }
                dependentCell.SetInteractable(isInteractable);
            }
        }

        void SwitchOff()
        {
            if (_switch.IsOn)
            {
                _switch.SetIsOn(isOn: false, doTransition: true);
            }
        }

        void UpdateTooltip()
        {
            var paramTooltip = AssociatedJigResponse.tooltip;
            var isVisible = paramTooltip != null && paramTooltip.IsVisibleFor(AssociatedJigResponse.EmbedValue);

            _tooltip.SetText(isVisible ? paramTooltip.text : "");
        }

        public void OnInputfieldEndEdit(string text)
        {
            var originalValue = AssociatedJigResponse.CurrentValue;
            if (AssociatedJigResponse.valueType == "number")
            {
                int number;
                int.TryParse(text, out number);
                // With min 0 and max 10, "25" becomes "10" and unparseable text becomes "0". When
                // max is below min only the lower bound applies, so with min 5 an entry of 3
                // becomes "5" and 800 stays "800".
                if (AssociatedJigResponse.maxValue >= AssociatedJigResponse.minValue)
                {
                    AssociatedJigResponse.CurrentValue = Mathf.Clamp(number, AssociatedJigResponse.minValue, AssociatedJigResponse.maxValue).ToString();
                }
                else if (number < AssociatedJigResponse.minValue)
                {
                    AssociatedJigResponse.CurrentValue = AssociatedJigResponse.minValue.ToString();
                }
                else
                {
                    AssociatedJigResponse.CurrentValue = number.ToString();
                }
                _inputField.SetTextWithoutNotify(AssociatedJigResponse.CurrentValue);
            } else
            {
                AssociatedJigResponse.CurrentValue = text;
            }

            // A changed value turns the switch on when it is off; in every other case the tooltip
            // is refreshed here directly.
            if (AssociatedJigResponse.CurrentValue != originalValue && !_switch.IsOn)
            {
                _switch.SetIsOn(isOn: true, doTransition: true);
            } else
            {
                UpdateTooltip();
            }
        }

        public void OnSwitchValueChanged(bool value)
        {
            if (AssociatedJigResponse.valueType == "toggle")
            {
                // Only toggle parameters mirror the switch into CurrentValue, as "1" or "0"; other
                // types keep the value entered in the field.
                AssociatedJigResponse.CurrentValue = value? "1": "0";
            }

            AssociatedJigResponse.IsSwitchedOn = value;

            UpdateDependentCells();
            UpdateTooltip();
        }
    }
}
