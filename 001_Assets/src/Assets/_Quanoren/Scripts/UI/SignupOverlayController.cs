/*
 * Opens the user info form after a signup or login through the referenced signup panel, but only
 * when the account's profile reports missing data. Handlers are attached while enabled and removed
 * on disable, so re-enabling never stacks duplicate subscriptions.
 */
using UnityEngine;

namespace QuanoRen.UI
{
    public class SignupOverlayController : MonoBehaviour
    {
        [SerializeField] SignupPanelController _signupPanelController;

        UserInfoFormController _infoFormController => JigSingleton<UIController>.Instance.MainCanvasController.UserInfoFormController;

        /// <summary>
        /// After a signup the form is told to overwrite the tenant name; after a login it is not.
        /// </summary>
        void TryShowUserInfoForm(bool overwriteTenantName)
        {
            if (JigSingleton<AccountManager>.Instance.UserProfileAttributes?.IsMissingData() ?? false)
                _infoFormController.Show(overwriteTenantName);
        }

        private void OnSignedUp() => TryShowUserInfoForm(true);

        private void OnLoggedIn() => TryShowUserInfoForm(false);

        private void OnEnable()
        {
            _signupPanelController.OnSignedUp += OnSignedUp;
            _signupPanelController.OnLoggedIn += OnLoggedIn;
        }

        void OnDisable()
        {
            // Unity's boolean check also skips a panel that has already been destroyed.
            if (_signupPanelController)
            {
                _signupPanelController.OnSignedUp -= OnSignedUp;
                _signupPanelController.OnLoggedIn -= OnLoggedIn;
            }
        }
    }
}
