/*
 * Runs the signup/login page of onboarding by listening to the embedded signup panel. Depending on
 * whether the user created an account, logged in, or used a social provider, it either advances to
 * the next onboarding page or leaves onboarding for the home screen. Every outcome marks
 * onboarding as seen on the shared onboarding panel. Handlers are attached in Awake, before Start
 * switches the panel to sign-in mode and logs the page view and signup start.
 */
using DG.Tweening;
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class OnboardingSignupPageController : OnboardingPageController
    {
        [SerializeField] OnboardingPanelController _onboardingPanelController;
        [SerializeField] SignupPanelController _signupPanelController;

        [SerializeField] VerticalLayoutGroup _contentLayoutGroup;

        public override void Awake()
        {
            base.Awake();

            _signupPanelController.OnLoggedIn += OnLoggedIn;
            _signupPanelController.OnSignedUp += OnSignedUp;
            _signupPanelController.OnContinueWithSocial += OnContinueWithSocial;

        }

        protected override void Start()
        {
            base.Start();
            _signupPanelController.SetModeToSignin();
            JigAnalytics.LogOnboardingPageSeen("signupPage");
            JigAnalytics.LogSignupFlowStarted();
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            // Every category other than desktop or tablet pins the content to the top center;
            // desktop and tablet keep the alignment left by the base setup.
            if (deviceCategory != DeviceCategory.Desktop && deviceCategory != DeviceCategory.Tablet)
            {
                _contentLayoutGroup.childAlignment = TextAnchor.UpperCenter;
            }
        }

        private void OnSignedUp()
        {
            _onboardingPanelController.OnNextButtonClicked();
            _onboardingPanelController.SetAsSeen();
        }

        /// <summary>
        /// An existing account skips the remaining onboarding pages: the panel fades out and the
        /// home screen opens on its Create panel.
        /// </summary>
        private void OnLoggedIn()
        {
            _onboardingPanelController.FadeOut();
            _onboardingPanelController.SetAsSeen();

            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Create);

            // A null profile makes the expression false, so the info form opens only when a loaded
            // profile reports missing data.
            if (JigSingleton<AccountManager>.Instance.UserProfileAttributes?.IsMissingData() ?? false)
                JigSingleton<UIController>.Instance.MainCanvasController.UserInfoFormController.Show();
        }

        private void OnContinueWithSocial()
        {
            // New social accounts continue through onboarding like an email signup; returning ones
            // leave it the same way as OnLoggedIn.
            if (JigSingleton<AccountManager>.Instance.IsNewSignup)
            {
                _onboardingPanelController.OnNextButtonClicked();
            }
            else
            {
                _onboardingPanelController.FadeOut();
                JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Create);

                if (JigSingleton<AccountManager>.Instance.UserProfileAttributes?.IsMissingData() ?? false)
                    JigSingleton<UIController>.Instance.MainCanvasController.UserInfoFormController.Show();
            }

            _onboardingPanelController.SetAsSeen();
        }

        public void OnBackButtonClicked()
        {
            _onboardingPanelController.OnPreviousButtonClicked();
        }
    }
}
