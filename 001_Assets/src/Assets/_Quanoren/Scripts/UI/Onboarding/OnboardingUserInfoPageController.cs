/*
 * Drives the user-profile page of onboarding. It waits for the embedded user info form to finish,
 * then either continues to the next page for change-makers or ends onboarding. Continue is
 * subscribed only while the page is enabled, so a form finishing while this page is inactive does
 * not move the flow.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.EventSystems;
using QuanoRen.Analytics;
using static QuanoRen.UserInfoFormController;

namespace QuanoRen.UI
{
    public class OnboardingUserInfoPageController : OnboardingPageController
    {
        [SerializeField] OnboardingPanelController _onboardingPanelController;
        [SerializeField] UserInfoFormController _userInfoFormController;


        public override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
            JigAnalytics.LogOnboardingPageSeen("userProfilePage");
        }

        void Continue()
        {
            // Other users get onboarding marked complete on their account, lose the onboarding
            // panel and go straight into the tutorial; both paths log the finished signup with the
            // current profile.
            if (_userInfoFormController.IsChangeMaker())
            {
                _onboardingPanelController.OnNextButtonClicked();
            }
            else
            {
                JigSingleton<AccountManager>.Instance.UpsertUserAttributesCompletedOnBoarding();
                _onboardingPanelController.Hide();
                JigSingleton<UIController>.Instance.TutoController.BeginTutorial();
            }

            JigAnalytics.LogSignupFlowFinished(JigSingleton<AccountManager>.Instance.UserProfileAttributes);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _userInfoFormController.OnFinished += Continue;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _userInfoFormController.OnFinished -= Continue;
        }
    }
}
