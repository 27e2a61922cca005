/*
 * Shows the socks waitlist page during onboarding, with title and text supplied by the caller
 * through SetPageForSocks. Each time the page is enabled it logs a view, records in PlayerPrefs
 * that the socks start screen was seen and starts the socks video, which is stopped again on
 * disable. Joining and skipping both advance the onboarding panel; joining first puts the user on
 * the waitlist.
 */
using QuanoRen.Analytics;
using QuanoRen.Core;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class OnboardingSocksShortlistPageController : OnboardingPageController
    {
        [SerializeField] OnboardingPanelController _onboardingPanelController;

        [SerializeField] SimpleButton _skipButton;
        [SerializeField] SimpleButton _joinButton;
        [SerializeField] TMP_Text _pageTitle;
        [SerializeField] TMP_Text _pageContent;

        protected override void Start()
        {
            base.Start();
        }

        public void SetPageForSocks(string title, string content)
        {
            SetText(title, content);
        }

        private void SetText(string title, string content)
        {
            _pageTitle.text = title;
            _pageContent.text = content;
        }

        /// <summary>
        /// The join button shows a loading state and Skip is disabled for one second, so the page
        /// cannot be advanced a second time before OnNextButtonClicked runs; both buttons are
        /// restored after the page change.
        /// </summary>
        public async void OnJoinButtonClicked()
        {
            JigSingleton<DemoManager>.Instance.JoinSocksWaitList();

            _joinButton.SetState(SelectableStateTransition.SelectionState.Loading, true);
            _skipButton.interactable = false;

            await Task.Delay(1000);

            _onboardingPanelController.OnNextButtonClicked();
            _skipButton.interactable = true;

            _joinButton.SetState(SelectableStateTransition.SelectionState.Normal, true);
        }

        public void OnSkipButtonClicked()
        {
            _onboardingPanelController.OnNextButtonClicked();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            JigAnalytics.LogOnboardingPageSeen("socksShortList");

            // Stores the information if the user has seen the Socks Start Screen
            PlayerPrefs.SetInt("socksStartPanelSeen", 1);

            JigSingleton<DemoManager>.Instance.PlaySocksVideo();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Unlike OnEnable, this checks the singleton first, so disabling the page skips
            // stopping the video when no DemoManager instance exists.
            if (JigSingleton<DemoManager>.Instance != null)
            {
                JigSingleton<DemoManager>.Instance.StopSocksVideo();
            }
        }
    }
}
