/*
 * Last onboarding page. On start it records that onboarding was completed and logs the page view.
 * Its buttons either open the external demo-booking page, or close the onboarding panel and start
 * the tutorial, each logging its own analytics event.
 */
using QuanoRen.Analytics;
using UnityEngine;

namespace QuanoRen.UI
{
    public class OnboardingCalendarPageController : OnboardingPageController
    {
        [SerializeField] private OnboardingPanelController _onboardingPanelController;

        protected override void Start()
        {
            base.Start();

            // Runs in Start, so completion is recorded as soon as this page first starts, before
            // the user picks either button.
            AccountManager.Instance.UpsertUserAttributesCompletedOnBoarding();
            
            JigAnalytics.LogOnboardingPageSeen("bookDemoPage", AccountManager.Instance.UserProfileAttributes);
        }

        public void OnBookDemoButtonClicked()
        {
            JigAnalytics.LogOnboardingBookDemoClicked(AccountManager.Instance.UserProfileAttributes);

            OpenUrlWrapper.OpenUrl("https://demo-booking.example/e/book-a-demo");
        }

        public void OnLaterButtonClicked()
        {
            _onboardingPanelController.Hide();

            UIController.Instance.TutoController.BeginTutorial();

            JigAnalytics.LogOnboardingBookDemoLaterClicked(AccountManager.Instance.UserProfileAttributes);
        }
    }
}
