using UnityEngine;

namespace QuanoRen.UI
{
    // A toggle a form requires: valid only when ticked.
    public class SimpleCheckbox : SimpleToggle
    {
        [SerializeField] private string _requiredMessage = "This field is required";

        public InputValidationResult Validate() => new InputValidationResult { success = isOn, message = isOn ? "" : _requiredMessage };
    }
}
