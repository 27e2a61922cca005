/*
 * Opening onboarding page. Its Start logs the start of onboarding and this page's view, and the
 * continue button advances the panel. Each time the page is enabled, the video player's target
 * texture is cleared.
 */
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.Video;

namespace QuanoRen.UI
{
    public class OnboardingLandingPageController : OnboardingPageController
    {
        [SerializeField] private OnboardingPanelController _onboardingPanelController;
        [SerializeField] private VideoPlayer _videoPlayer;

        protected override void Start()
        {
            base.Start();

            JigAnalytics.LogOnboardingStarted();

            JigAnalytics.LogOnboardingPageSeen("landingPage");
        }

        public void OnContinueButtonClicked()
        {
            _onboardingPanelController.OnNextButtonClicked();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            _videoPlayer.targetTexture.Clear();
        }
    }
}
