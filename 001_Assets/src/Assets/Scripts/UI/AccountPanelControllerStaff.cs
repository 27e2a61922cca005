/*
 * Lets staff view and edit the AccountManager singleton's test storage values. On enable, the
 * switch and both input fields are filled from the manager. The three handlers then write user
 * changes straight back to that same singleton, so the manager keeps the only copy of these
 * values.
 */
using UnityEngine;

namespace QuanoRen.UI
{
    public class AccountPanelControllerStaff : JigResizingPanel
    {
        [Header("Account Settings UI")]
        [SerializeField] private Switch _useTestStorageSettingsSwitch;
        [SerializeField] private JigUIInputField _storageLimitInputField;
        [SerializeField] private JigUIInputField _storageUsedInputField;

        private void OnEnable()
        {
            base.OnEnable();

            // This runs on every enable, so reopening the panel shows the manager's current values
            // rather than whatever text was last typed.
            _useTestStorageSettingsSwitch.SetIsOn(JigSingleton<AccountManager>.Instance.UseTenantStorageTestSettings, false, false);
            _storageLimitInputField.text = JigSingleton<AccountManager>.Instance.TestStorageLimitMB.ToString();
            _storageUsedInputField.text = JigSingleton<AccountManager>.Instance.TestCurrentUsedMB.ToString();
        }

        public void OnUseSettingsToggled(bool value)
        {
            JigSingleton<AccountManager>.Instance.UseTenantStorageTestSettings = value;
        }

        public void OnChangedStorageLimitInput(string value)
        {
            // Only whole numbers are stored. Text such as "12.5", "abc" or an empty field fails
            // TryParse, and the manager keeps its previous limit; a negative number such as "-5"
            // parses and is stored as is.
            if (int.TryParse(value, out int newLimit))
            {
                JigSingleton<AccountManager>.Instance.TestStorageLimitMB = newLimit;
            }
        }
        public void OnChangedUsedStorageInput(string value)
        {
            // Same rule as the limit field: unparsable text leaves the used amount unchanged.
            if (int.TryParse(value, out int newAmountUsed))
            {
                JigSingleton<AccountManager>.Instance.TestCurrentUsedMB = newAmountUsed;
            }
        }
    }
}
