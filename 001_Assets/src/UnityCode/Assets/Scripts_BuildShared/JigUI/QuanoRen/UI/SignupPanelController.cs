/*
 * Drives the login form. It switches between a default and an EU sign-in layout, validates the
 * email and password fields, and starts either an email/password login or a web-view login through
 * the account manager. Each login path shows a loading indicator under the shared "emailLogin" key
 * and stops it from a completion callback. It then reports success through the public delegate
 * fields, or shows a message banner and partly clears the form. The current FormMode, chosen from
 * the server environment, decides which layout SetForMode applies. ClearForm resets fields, field
 * states, the banner and the EU help hint between attempts.
 */
using QuanoRen.Analytics;
using System;
using QuanoRen.Core.Auth;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using QuanoRen.UI;
using SVGImporter;
using Image = UnityEngine.UI.Image;


namespace QuanoRen
{
    public class SignupPanelController : UIPanel
    {
        #region Types

        public delegate void OnSignedUpDelegate();

        public delegate void OnLoggedInDelegate();

        public delegate void OnLoggedOutDelegate();

        public delegate void OnContinueWithSocialDelegate();

        /// <summary>
        /// Chooses the banner colour pair in ShowMessage.
        /// </summary>
        public enum SignupMessageType
        {
            error,
            info
        }

        /// <summary>
        /// Both modes submit the same email login; they differ only in layout.
        /// </summary>
        private enum FormMode
        {
            signin,
            signin_eu
        }

        #endregion

        #region Layout serialized fields

        [Header("Page layout")] 
        [SerializeField] VerticalLayoutGroup _emailSectionLayout;
        [SerializeField] TMP_Text _pageHeaderText;
        [SerializeField] TMP_Text _formHeaderText;
        [SerializeField] TMP_Text _signinText;

        [Header("Signup form")]
        [SerializeField] VerticalLayoutGroup _socialLayout;
        [SerializeField] SimpleInputField _emailInputField;
        [SerializeField] SimpleInputField _passwordInputField;
        [SerializeField] SimpleButton _submitButton;
        [SerializeField] WebViewLoginPopupController _webview;

        [Header("EU login")]
        [SerializeField] GameObject _environmentSwitcherGroup;
        [SerializeField] TMP_Text _environmentSwitcherText;
        /// <summary>
        /// Looked up in Start, so it stays null during Awake. Every use checks for null.
        /// </summary>
        HintPanel _euSigninHelpHint = null;

        [Header("New Universal Login UI")] 
        [SerializeField] SimpleButton _signupButton;

        /// <summary>
        /// The link IDs name OnEUEnvironmentLinkClicked. _prodText is shown in the default layout
        /// and _euText in the EU layout, each offering a switch to the other.
        /// </summary>
        private const string _prodText = "<sprite name=\"eu_flag\"> EU Data Residency? <u><link=FUNC:OnEUEnvironmentLinkClicked>Login here.</u></link>";
        private const string _euText = "<u><link=FUNC:OnEUEnvironmentLinkClicked>Back to default US login</u></link>";
        
        [Header("Email verification")]
        [SerializeField] string _confirmEmailPopupTitleText;
        [SerializeField] [TextArea] string _confirmEmailPopupDescriptionText;
        [SerializeField] [TextArea] string _confirmEmailPopupResendLinkText;
        
        [Header("Error message")]
        [SerializeField] GameObject _errorPanel;
        [SerializeField] SVGImage _errorPanelBackground;
        [SerializeField] TMP_Text _errorPanelText;
        [SerializeField] SVGImage _errorPanelImage;
        
        #endregion

        #region Events

        public OnSignedUpDelegate OnSignedUp;
        public OnLoggedInDelegate OnLoggedIn;
        public OnLoggedOutDelegate OnLoggedOut;
        public OnContinueWithSocialDelegate OnContinueWithSocial;
        
        #endregion

        #region Properties

        /// <summary>
        /// Read by OnSubmitButtonClicked to pick the submit action; only SetForMode changes it.
        /// </summary>
        FormMode _currentMode = FormMode.signin;
        /// <summary>
        /// Set true when the verification popup opens and false when it hides, so
        /// HideEmailConfirmationPopup only closes a popup this panel opened.
        /// </summary>
        public bool IsEmailConfirmationPopupShowing { get; private set; }

        #endregion

        #region Unity

        /// <summary>
        /// Validators are attached before SetForMode runs. SetUIForSignin then detaches the
        /// password strength check again.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _emailInputField.ValidationLogic += ValidateEmail;
            _passwordInputField.ValidationLogic += ValidatePassword;
            SetForMode(_currentMode);
        }
        
        protected override void Start()
        {
            base.Start();
            
            // May return null; ClearForm, OnDisable and the help button all guard against that.
            _euSigninHelpHint = JigSingleton<HintManager>.Instance.GetHintController("euEnvironmentSigninHelp");
        }
        
        /// <summary>
        /// Enter submits only while the submit button is interactable.
        /// </summary>
        void Update()
        {
            if (_submitButton.interactable == true)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    OnSubmitButtonClicked();
                }
            }

            // Tab always jumps to the password field, whichever field has focus.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                _passwordInputField.Select();
                _passwordInputField.ActivateInputField();
            }
        }

        #endregion

        #region Public Methods
        
        /// <summary>
        /// Picks signin_eu when the current environment is ProdEU, and the default sign-in layout
        /// otherwise.
        /// </summary>
        public void SetModeToSignin()
        {
            FormMode signinMode = ServerIOCore.CurrentEnvironment == Environments.ProdEU ? FormMode.signin_eu : FormMode.signin;
            SetForMode(signinMode);
        }

        /// <summary>
        /// Builds the shared sign-in layout first, then hides social buttons, the sign-up link, the
        /// form header and the sign-up button. The EU layout is therefore email and password only.
        /// </summary>
        void SetUIForSigninEU()
        {
            SetUIForSignin();
            _pageHeaderText.text = "Log in with your QuanoRen EU account";
            _environmentSwitcherGroup.SetActive(true);
            _environmentSwitcherText.text = _euText;
            _socialLayout.gameObject.SetActive(false);
            _signinText.gameObject.SetActive(false);
            _formHeaderText.gameObject.SetActive(false);
            _signupButton.gameObject.SetActive(false);
        }

        void SetUIForSigninProd()
        {
            SetUIForSignin();            
            _environmentSwitcherGroup.SetActive(true);
            _environmentSwitcherText.text = _prodText;
        }

        /// <summary>
        /// Shared base for both sign-in layouts; the EU and default variants adjust it afterwards.
        /// </summary>
        void SetUIForSignin()
        {
            _pageHeaderText.text = "Log in with your QuanoRen account";
            _signinText.gameObject.SetActive(true);
            _signinText.text = "Don't have an account? <link=FUNC:OnSignUpLinkClicked><color=#2F4DE4><u>Sign up here</u></color></link>";
            _formHeaderText.gameObject.SetActive(true);
            _formHeaderText.text = "Or log in with your email address";
            _socialLayout.gameObject.SetActive(true);
            _emailInputField.SetValidateAutomatically(false);
            // In sign-in mode the password field stops running ValidatePassword, so any existing
            // password passes field validation. Removing an already removed handler is a no-op, so
            // repeated calls are harmless.
            _passwordInputField.ValidationLogic -= ValidatePassword;
            _passwordInputField.SetValidateAutomatically(false);
            _submitButton.GetComponentInChildren<TMP_Text>(true).text = "Login";
            _signupButton.gameObject.SetActive(true);
        }
        
        /// <summary>
        /// ClearForm runs before the layout changes, so switching modes always empties both fields
        /// and hides the banner.
        /// </summary>
        void SetForMode(FormMode mode)
        {
            ClearForm();

            switch (mode)
            {
                case FormMode.signin:
                {
                    SetUIForSigninProd();
                    break;
                }
                case FormMode.signin_eu:
                {
                    SetUIForSigninEU();
                    break;
                }
            }
            
            _currentMode = mode;
        }

        /// <summary>
        /// The flags let failure handlers keep the typed email and the just-shown error while still
        /// wiping the password.
        /// </summary>
        public void ClearForm(bool keepEmail = false, bool keepPassword = false, bool keepError = false)
        {
            if (!keepEmail)
            {
                _emailInputField.text = "";
            }

            if (!keepPassword)
            {
                _passwordInputField.text = "";
            }
            
            // Field states are reset even when the text is kept, so an earlier failure mark is
            // cleared.
            _emailInputField.SetState(SelectableStateTransition.SelectionState.Normal, true, "", false);
            _passwordInputField.SetState(SelectableStateTransition.SelectionState.Normal, true, "", false);
            if (!keepError) HideMessage();

            if (_euSigninHelpHint != null)
            {
                _euSigninHelpHint.Hide(false);
            }
        }
        
        public void SetHeader(string text)
        {
            _pageHeaderText.text = text;
        }

        public void SetSubmitButtonText(string text)
        {
            _submitButton.GetComponentInChildren<TMP_Text>().text = text;
        }

        public void SetEmailText(string email)
        {
            _emailInputField.text = email;
        }

        /// <summary>
        /// The tighter spacing applies only to a known non-desktop category; the default enum value
        /// is excluded like Desktop.
        /// </summary>
        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            if (deviceCategory != DeviceCategory.Desktop && deviceCategory != default(DeviceCategory))
            {
                _emailSectionLayout.spacing = 15;
            }
        }
        
        /// <summary>
        /// The banner doubles as an info panel; type only selects the background and icon colours.
        /// </summary>
        public void ShowMessage(SignupMessageType type, string message)
        {
            // Any message containing the tenant-blocker text is downgraded to info, whatever type
            // the caller passed.
            if (message.Contains(AppStrings.ErrorStrings.TenantBlockerMessage()))
            {
                type = SignupMessageType.info;
            }

            _errorPanel.SetActive(true);
            _errorPanelBackground.color = type == SignupMessageType.error ? JigColors.FromHex("FFF8F8") : JigColors.FromHex("F5F7FF");
            _errorPanelImage.color = type == SignupMessageType.error ? JigColors.FromHex("F03D3D") : JigColors.FromHex("6680FF");
            _errorPanelText.text = message;
        }
        
        public void HideMessage()
        {
            _errorPanelText.text = "";
            _errorPanel.SetActive(false);
        }

        public void OnSignInLinkClicked()
        {
            SetForMode(FormMode.signin);
        }

        public void OnSignUpLinkClicked()
        {
            SetForMode(FormMode.signin);
        }

        public void OnJoinTeamLinkClicked()
        {
            OpenUrlWrapper.OpenUrl(@"https://www.help-portal.example/help-center/join-existing-team?utm_source=internal-app&utm_medium=signup&utm_campaign=chat+with+support");
        }

        public void OnProxyLinkClicked()
        {
            Security.ShowProxySetup();
        }

        /// <summary>
        /// Fails with a message when the text is not an email according to the IsEmail extension.
        /// </summary>
        public InputValidationResult ValidateEmail()
        {
            InputValidationResult result = new InputValidationResult
            {
                success = _emailInputField.text.IsEmail()
            };

            if (!result.success)
            {
                result.message = "Please enter a valid email";
            }
            return result;
        }

        /// <summary>
        /// Requires at least 8 characters and at least 3 of 4 character classes: lower, upper,
        /// digit, other. For example, "abcdefg1" scores 2 and fails, while "abcdefG1" scores 3 and
        /// passes.
        /// </summary>
        public InputValidationResult ValidatePassword()
        {
            InputValidationResult result = new InputValidationResult();

            if (_passwordInputField.text.Length < 8)
            {
                result.success = false;
            }
            else
            {
                int typeScore = 0;
                string regLower = "[a-z]";
                string regUpper = "[A-Z]";
                string regNumeric = "[0-9]";
                // Counts any non-word character or underscore, so spaces and punctuation both
                // score.
                string regSpecial = @"[\W_]";


                if (System.Text.RegularExpressions.Regex.IsMatch(_passwordInputField.text, regLower))
                {
                    typeScore++;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(_passwordInputField.text, regUpper))
                {
                    typeScore++;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(_passwordInputField.text, regNumeric))
                {
                    typeScore++;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(_passwordInputField.text, regSpecial))
                {
                    typeScore++;
                }
                
                result.success = typeScore >= 3;
            }

            if (!result.success)
            {
                result.message = "Your password is too easy to guess";
            }
            return result;
        }

        public void OnGoogleButtonClicked()
        {
            OnLoginWithSocialButtonClicked(IdentityProviderType.Google);
        }

        public void OnMicrosoftButtonClicked()
        {
            OnLoginWithSocialButtonClicked(IdentityProviderType.Microsoft);
        }

        public void OnAppleButtonClicked()
        {
            OnLoginWithSocialButtonClicked(IdentityProviderType.Apple);
        }

        public void OnForgotPasswordLinkClicked()
        {
            OpenUrlWrapper.OpenUrl($"{ServerIOCore.PublicAssetsUrl}/workshop-login.html?mode=forgotpassword");
        }

        /// <summary>
        /// The resend-link text is appended only when an email address is given.
        /// </summary>
        public void ShowEmailVerificationPopup(string emailToVerify)
        {
            string popupText = emailToVerify.IsNullOrEmpty() ? _confirmEmailPopupDescriptionText : $"{_confirmEmailPopupDescriptionText}{_confirmEmailPopupResendLinkText}";

            PopupMediaPanel contentPanel = JigSingleton<global::QuanoRen.UIToolkit.UIManager>.Instance.PopupMedia;
            // Every "Color1" token in the text is replaced with the current style's Color1 value
            // before display.
            contentPanel.Configure(_confirmEmailPopupTitleText, popupText.Replace("Color1", JigUIStyle.Current.Colors[StyleColor.Color1]), PopupType.None, false, "Don't show this again");
            // A new hide handler is attached on each call; it clears the showing flag when the
            // popup closes by any route.
            contentPanel.OnHide += () =>
            {
                IsEmailConfirmationPopupShowing = false;
            };
            IsEmailConfirmationPopupShowing = true;
            contentPanel.Show(PopupButton.Secondary("Close", null, true));
        }

        /// <summary>
        /// Returns early when the popup is not showing.
        /// </summary>
        public void HideEmailConfirmationPopup()
        {
            if (!IsEmailConfirmationPopupShowing) return;

            IsEmailConfirmationPopupShowing = false;
            JigSingleton<global::QuanoRen.UIToolkit.UIManager>.Instance.HidePopup(false);
        }

        #endregion

        #region Private Methods

        #region Event Handlers

        /// <summary>
        /// Opens the hosted login in the web view with an unknown provider, passing the typed
        /// email.
        /// </summary>
        public void OnUniversalLoginButtonClicked()
        {
            StartWebViewLogin((onTokenRetrieved, onCloseOrComplete) =>
            {
                JigSingleton<AccountManager>.Instance.LoginWithWebView(
                    _webview,
                    IdentityProviderType.Unknown,
                    _emailInputField.text,
                    true,
                    onTokenRetrieved,
                    onCloseOrComplete);
            });
        }

        /// <summary>
        /// Same web-view flow as login, but passes "signup" as the extra argument and shows an
        /// account-creation message.
        /// </summary>
        public void OnUniversalSignupButtonClicked()
        {
            StartWebViewLogin((onTokenRetrieved, onCloseOrComplete) =>
            {
                JigSingleton<AccountManager>.Instance.LoginWithWebView(
                    _webview,
                    IdentityProviderType.Unknown,
                    _emailInputField.text,
                    true,
                    onTokenRetrieved,
                    onCloseOrComplete,
                    "signup");
            }, "Creating your account...");
        }

        /// <summary>
        /// Hides any old banner before the web-view login starts.
        /// </summary>
        void OnLoginWithSocialButtonClicked(IdentityProviderType provider)
        {
            HideMessage();
            LoadingIndicatorCanvasController.StartLoadingIndicator("emailLogin", "Logging in...");
            StartWebViewLogin((onTokenRetrieved, onCloseOrComplete) =>
            {
                JigSingleton<AccountManager>.Instance.LoginWithWebView(
                    _webview,
                    provider,
                    _emailInputField.text,
                    true,
                    onTokenRetrieved,
                    onCloseOrComplete);
            });
        }

        /// <summary>
        /// loginInvoker receives two callbacks. The first takes an error string, where null or
        /// empty means success. The second stops the indicator when the web view closes or
        /// completes.
        /// </summary>
        void StartWebViewLogin(Action<Action<string>, Action> loginInvoker, string loadingMessage = "Logging in...")
        {
            LoadingIndicatorCanvasController.StartLoadingIndicator("emailLogin", loadingMessage);
            loginInvoker.Invoke((error) =>
            {
                // On success only OnContinueWithSocial fires; the panel does not show the login
                // state itself.
                if(error.IsNullOrEmpty())
                {
                    OnContinueWithSocial?.Invoke();
                }
                else
                {
                    OnLoginWithSocialFailed(error);
                }
                LoadingIndicatorCanvasController.StopLoadingIndicator("emailLogin");
            }, OnCloseOrComplete);

            // A local function, so the close callback needs no captured state beyond the indicator
            // key.
            void OnCloseOrComplete()
            {
                LoadingIndicatorCanvasController.StopLoadingIndicator("emailLogin");
            }
        }

        /// <summary>
        /// After a successful sign-up it immediately logs in with the same fields. OnSignedUp fires
        /// only if that login also succeeds.
        /// </summary>
        void SignupWithEmail()
        {
            string email = _emailInputField.text;
            string password = _passwordInputField.text;

            LoadingIndicatorCanvasController.StartLoadingIndicator("emailLogin", "Creating your account...");
            Security.SignUp(email, password, (string error) =>
            {
                if (error.IsNullOrEmpty())
                {
                    LoginWithEmail(() =>
                    {
                        OnSignedUp?.Invoke();
                    }, (string loginError) => { OnSignupWithEmailFailed(loginError); }, "Creating your account...");
                }
                else
                {
                    // The indicator is stopped here because no login follows on this path. On the
                    // success path LoginWithEmail stops it.
                    OnSignupWithEmailFailed(error);
                    LoadingIndicatorCanvasController.StopLoadingIndicator("emailLogin");
                }
            });
        }

        /// <summary>
        /// The indicator is stopped once the account manager calls back, after onSuccess or
        /// onFailure has run.
        /// </summary>
        void LoginWithEmail(Action onSuccess, Action<string> onFailure, string loadingMessage = "Logging in...")
        {
            LoadingIndicatorCanvasController.StartLoadingIndicator("emailLogin", loadingMessage);
            JigSingleton<AccountManager>.Instance.LoginWithEmailAndPassword(_emailInputField.text, _passwordInputField.text, true, (string error) =>
            {
                if (error.IsNullOrEmpty())
                {
                    onSuccess?.Invoke();
                }
                else
                {
                    onFailure?.Invoke(error);
                }

                LoadingIndicatorCanvasController.StopLoadingIndicator("emailLogin");
            });
        }
        
        public void OnLoginWithEmailFailed(string error)
        {
            ShowMessage(SignupMessageType.error, error);
            // Keeps the email and the just-shown error but wipes the password. Without keepError,
            // ClearForm would hide the message that was just shown.
            ClearForm(true, false, true);
        }

        /// <summary>
        /// ClearForm resets the password field to Normal first. The failure mark is applied
        /// afterwards, or it would be cleared at once.
        /// </summary>
        void OnSignupWithEmailFailed(string error)
        {
            ShowMessage(SignupMessageType.error, error);
            ClearForm(true, false, true);
            // A case-sensitive substring test: "Password too short" would not match, "password too
            // short" would.
            if (error.Contains("password"))
            {
                _passwordInputField.SetState(SelectableStateTransition.SelectionState.Failure, true, "", false);
            }
        }

        void OnLoginWithSocialFailed(string error)
        {
            ShowMessage(SignupMessageType.error, error);
            // A web-view failure clears both fields but keeps the error visible.
            ClearForm(false, false, true);
        }

        public void OnSubmitButtonClicked()
        {
            HideMessage();
            InputValidationResult emailValidation = _emailInputField.Validate();
            // Both validations run before the check, so each field gets its own result even when
            // the email already failed.
            InputValidationResult passwordValidation = _passwordInputField.Validate();

            if (emailValidation.success && passwordValidation.success)
            {
                switch (_currentMode)
                {
                    case FormMode.signin:
                    case FormMode.signin_eu:
                    {
                        LoginWithEmail(() =>
                        {
                            OnLoggedIn?.Invoke();
                        }, (string error) => { OnLoginWithEmailFailed(error); });
                        // Any other mode only logs an error and sends no request.
                        break;
                    }
                    default:
                    {
                        Debug.LogError("Unknown form mode: " + _currentMode);
                        break;
                    }
                }
            }

            // Logged on every click, whether or not validation passed or a login started.
            JigAnalytics.LogSignupButtonClicked();
        }

        public void OnEUEnvironmentLinkClicked()
        {
            // Toggles between ProdEU and Prod. SetModeToSignin then reads the environment again to
            // choose the matching layout.
            Environments selectedEnv = ServerIOCore.CurrentEnvironment == Environments.ProdEU ? Environments.Prod : Environments.ProdEU;
            JigSingleton<ServerManager>.Instance.SetCurrentEnvironment(selectedEnv);
            SetModeToSignin();
        }

        public void OnEnvironmentHelpButtonClicked()
        {
            if (_euSigninHelpHint != null)
            {
                _euSigninHelpHint.ShowOnClicked(_environmentSwitcherGroup);
            }
        }

        #endregion

        /// <summary>
        /// SetModeToSignin already clears the form, so the second ClearForm only repeats that
        /// reset.
        /// </summary>
        public void OnUserLoggedOut()
        {
            SetModeToSignin();
            ClearForm();

            // For the one identity provider type checked here, the account's stored email is put
            // back so the user can log in again quickly.
            if (JigSingleton<AccountManager>.Instance.IdentityProvider?.Type == IdentityProviderType.QuanoRenDB)
            {
                _emailInputField.text = JigSingleton<AccountManager>.Instance.Email;
            }

            OnLoggedOut?.Invoke();
        }

        /// <summary>
        /// Hides the EU help hint so it does not stay on screen after the panel is disabled.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            if (_euSigninHelpHint != null)
            {
                _euSigninHelpHint.Hide(false);
            }
        }

        #endregion
    }
} // namespace QuanoRen
