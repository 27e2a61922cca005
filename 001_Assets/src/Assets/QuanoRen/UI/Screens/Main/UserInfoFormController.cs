/*
 * Runs a signup profile form. Awake fills the role dropdown and attaches the text validators, and
 * OnEnable clears the controls and prefills them from the account manager's stored profile
 * attributes. On Continue the controls are validated, then their values are written into those
 * attributes and saved through the account manager. Show(bool, bool) decides whether the
 * organisation name also replaces the current tenant name and whether the panel hides after
 * saving, and OnDisable resets both choices. OnFinished is raised from the save callback whether
 * or not the save failed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using System;

namespace QuanoRen {
    public class UserInfoFormController : QuanoRen.UI.UIPanel
    {
        #region UI references
        [Header("Signup form")]
        [SerializeField] private QuanoRen.UI.SimpleInputField _firstNameInputField;
        [SerializeField] private QuanoRen.UI.SimpleInputField _lastNameInputField;
        [SerializeField] private QuanoRen.UI.SimpleInputField _orgNameInputField;
        [SerializeField] private QuanoRen.UI.SimpleDropdown _usecaseDropdown;
        [SerializeField] private QuanoRen.UI.SimpleDropdown _roleDropdown;
        /// <summary>
        /// Layout whose height SetForDevice changes on non-desktop devices.
        /// </summary>
        [SerializeField] private VerticalLayoutGroup _roleDropdownMaxSizeLayout;
        [SerializeField] private QuanoRen.UI.SimpleCheckbox _termsCheckbox;

        #endregion
        
        public override void Awake()
        {
            base.Awake();
            // Awake runs before OnEnable, so the role options exist by the time PrefillFields
            // looks up the stored role by its option text.
            AddRoleOptions();
            _firstNameInputField.ValidationLogic = () => ValidateField(_firstNameInputField, s => s.IsValidName(), "Please enter a valid name");
            _lastNameInputField.ValidationLogic = () => ValidateField(_lastNameInputField, s => s.IsValidName(), "Please enter a valid name");
            _orgNameInputField.ValidationLogic = () => ValidateField(_orgNameInputField, s => s.IsValidCompanyName(), "Please enter a valid company name");
        }

        private QuanoRen.UI.InputValidationResult ValidateField(
            QuanoRen.UI.SimpleInputField field, 
            Func<string, bool> isValid, 
            string invalidMessage
        ){
            var result = new QuanoRen.UI.InputValidationResult();
            // Empty text is checked first, so a blank field reports "required" and isValid is only
            // ever called with non-empty text.
            if (field.text.IsNullOrEmpty())
            {
                result.success = false;
                result.message = "This field is required";
            }
            else if (!isValid(field.text))
            {
                result.success = false;
                result.message = invalidMessage;
            }
            else
            {
                result.success = true;
            }
            return result;
        }

        public delegate void OnFinishedDelegate();
        /// <summary>
        /// Raised inside the save callback, after success and after failure alike.
        /// </summary>
        public OnFinishedDelegate OnFinished;

        /// <summary>
        /// Defaults to true; Show(bool, bool) sets it, and OnDisable restores it.
        /// </summary>
        private bool _overwriteTenantName = true;
        private bool _hideOnContinue;

        // Shown on its own (not inside the onboarding's page), it closes once Continue has saved.
        public override void Show() => Show(true, true);
        
        public void Show(bool overwriteTenantName, bool hideOnContinue = false)
        {
            _overwriteTenantName = overwriteTenantName;
            base.Show();
            _hideOnContinue = hideOnContinue;
        }

        private void Update()
        {
            // Tab moves focus to the selectable found to the right in Unity UI navigation. Nothing
            // happens when no object is selected, when the selected object has no Selectable, or
            // when there is nothing to its right.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                GameObject current = EventSystem.current.currentSelectedGameObject;
                if (current == null)
                {
                    return;
                }

                if (!current.TryGetComponent(out Selectable currentSelectable))
                {
                    return;
                }
                
                Selectable next = currentSelectable.FindSelectableOnRight();
                if (next != null)
                {
                    // An input field is also activated, so it starts taking typed text instead of
                    // only being highlighted.
                    if (next.GetComponent<QuanoRen.UI.SimpleInputField>())
                    {
                        next.GetComponent<QuanoRen.UI.SimpleInputField>().ActivateInputField();
                    }                    
                    next.Select();
                }
            }
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);
            
            // Only the Desktop category and the enum's default value keep the layout's authored
            // height. Only the height changes; the width is copied from the current sizeDelta.
            if (deviceCategory != DeviceCategory.Desktop && deviceCategory != default(DeviceCategory))
            {
                var size = _roleDropdownMaxSizeLayout.GetComponent<RectTransform>();
                var newSize = new Vector2(size.sizeDelta.x, 238);
                _roleDropdownMaxSizeLayout.GetComponent<RectTransform>().sizeDelta = newSize;
            }
        }

        private bool ValidateForm()
        {
            // Because && short-circuits, checking stops at the first failing control. Controls
            // after it are not validated on that click.
            return _firstNameInputField.Validate().success
                   && _lastNameInputField.Validate().success
                   && _orgNameInputField.Validate().success
                   && _usecaseDropdown.Validate().success
                   && _roleDropdown.Validate().success 
                   && _termsCheckbox.Validate().success;
        }

        private void UpdateAccountUserAttribute()
        {
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.SignupFirstName = _firstNameInputField.text;
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.SignupLastName = _lastNameInputField.text;
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.SignupOrganisationName = _orgNameInputField.text;
            // Use case and role are stored as the selected option's caption text, not as an index.
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.SignupUsecase = _usecaseDropdown.captionText.text;
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.SetSignupRole(_roleDropdown.captionText.text);

            // When set, the organisation name also becomes the current tenant's name and is pushed
            // to the home bar label.
            if (_overwriteTenantName)
            {
                JigSingleton<AccountManager>.Instance.CurrentTenant.Name = _orgNameInputField.text;
                JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.HomePanelController.HomeBarPanelController.SetTenantNameLabelText(_orgNameInputField.text);
            }
        }

        private void UpdateUserProfile()
        {
            // UpdateAccountUserAttribute writes straight into this object, so it must exist first.
            if (JigSingleton<AccountManager>.Instance.UserProfileAttributes == null)
            {
                JigSingleton<AccountManager>.Instance.UserProfileAttributes = new();
            }

            UpdateAccountUserAttribute();

            // The key passed here is the same one the callback passes to StopLoadingIndicator,
            // which pairs the start with the stop.
            LoadingIndicatorCanvasController.StartLoadingIndicator("updateUserProfile", "Updating your profile...", 0.35f);
            JigSingleton<AccountManager>.Instance.SetAllUserProfileAttributes(error => 
            {
                OnFinished?.Invoke();

                if(_hideOnContinue)
                    Hide();

                // A null or empty error counts as success and marks the profile as completed. Any
                // other error only shows an alert, and the user carries on.
                if(error.IsNullOrEmpty())
                {
                    JigSingleton<AccountManager>.Instance.UpsertUserAttributesCompletedUserProfile();
                }
                else
                {
                    AlertManager.ShowNativeAlert("Oops!", "Your profile couldn't be updated, but you can continue using the app.", "Continue",
                        null, null);
                }
                LoadingIndicatorCanvasController.StopLoadingIndicator("updateUserProfile");
            });
        }

        public bool IsChangeMaker()
        {
            return JigSingleton<AccountManager>.Instance.UserProfileAttributes.IsCurrentRoleChangeMaker();
        }

        private void AddRoleOptions()
        {
            // One option is added per role, in the order of UserProfileAttributes.UserRoles, and
            // RefreshOptionsFromJigOptions is then called once.
            foreach (var role in QuanoRen.Core.UserProfileAttributes.UserRoles)
            {
                _roleDropdown.JigOptions.Options.Add(new QuanoRen.UI.SimpleDropDownOption
                {
                    Text = role.Name,
                });
            }
            _roleDropdown.RefreshOptionsFromJigOptions();
        }
        
        private void ClearFields()
        {
            _firstNameInputField.text = string.Empty;
            _lastNameInputField.text = string.Empty;
            _orgNameInputField.text = string.Empty;
            // -1 is the same value PrefillFields leaves in place when a stored use case or role
            // matches no option.
            _usecaseDropdown.value = -1;
            _roleDropdown.value = -1;
            _termsCheckbox.isOn = false;

            _firstNameInputField.SetState(QuanoRen.UI.SelectableStateTransition.SelectionState.Normal, true, "");
            _lastNameInputField.SetState(QuanoRen.UI.SelectableStateTransition.SelectionState.Normal, true, "");
            _orgNameInputField.SetState(QuanoRen.UI.SelectableStateTransition.SelectionState.Normal, true, "");
            _usecaseDropdown.SetState(QuanoRen.UI.SelectableStateTransition.SelectionState.Normal, true, "");
            _roleDropdown.SetState(QuanoRen.UI.SelectableStateTransition.SelectionState.Normal, true, "");
        }

        private void PrefillFields(QuanoRen.Core.UserProfileAttributes profile)
        {
            if (profile == null)
                return;

            // Stored values are applied only when non-empty, so empty values leave the fields as
            // ClearFields left them.
            if (!profile.SignupFirstName.IsNullOrEmpty())
            {
                _firstNameInputField.text = profile.SignupFirstName;
            }

            if (!profile.SignupLastName.IsNullOrEmpty())
            {
                _lastNameInputField.text = profile.SignupLastName;
            }

            if (!profile.SignupOrganisationName.IsNullOrEmpty())
            {
                _orgNameInputField.text = profile.SignupOrganisationName;
            }

            // Matching is by exact option text. For example, a stored role that is not among the
            // options gives index -1, and the dropdown keeps -1.
            int usecaseIndex = _usecaseDropdown.options.FindIndex(option => option.text == profile.SignupUsecase);
            if (usecaseIndex >= 0)
            {
                _usecaseDropdown.value = usecaseIndex;
            }

            int roleIndex = _roleDropdown.options.FindIndex(option => option.text == profile.SignupRole);
            if (roleIndex >= 0)
            {
                _roleDropdown.value = roleIndex;
            }
        }
       
        public void OnTermsLinkClicked() 
        {
            OpenUrlWrapper.OpenUrl("https://link.vendor.example/e/terms");
        }

        public void OnPrivacyLinkClicked() 
        {
            OpenUrlWrapper.OpenUrl("https://www.vendor.example/privacy-policy");
        }

        public void OnContinueButtonClicked()
        {
            // An invalid form returns without saving. The failing control's Validate call reports
            // the problem.
            if (!ValidateForm())
            {
                return;
            }
            
            UpdateUserProfile();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            
            // Clearing runs before prefilling, so values typed during an earlier showing never
            // outlive a re-enable.
            ClearFields();
            PrefillFields(JigSingleton<AccountManager>.Instance.UserProfileAttributes);

            _firstNameInputField.text = JigSingleton<AccountManager>.Instance.UserProfileAttributes?.SignupFirstName;
            _lastNameInputField.text = JigSingleton<AccountManager>.Instance.UserProfileAttributes?.SignupLastName;

            _firstNameInputField.Select();
            // MonoBehaviour.Invoke runs ActivateFirstInputfield 0.01 seconds later, after OnEnable
            // has returned and the field has been selected.
            Invoke(nameof(ActivateFirstInputfield), 0.01f);
        }

        void ActivateFirstInputfield()
        {
            _firstNameInputField.ActivateInputField();
        }
        
        protected override void OnDisable()
        {
            base.OnDisable();
            // Resets to the field defaults, so a later enable that does not go through Show(bool,
            // bool) starts with overwrite on and hide-on-continue off.
            _hideOnContinue = false;
            _overwriteTenantName = true;
        }
    }
}
