/*
 * Shows a panel telling the viewer that the content owner has gone over its plan's item limit.
 * Show rebuilds the text and buttons from the over-limit warning held by DataManager before fading
 * in. It makes the panel interactable only once the 0.2-second fade completes, while Hide turns
 * everything off at once. Which buttons appear depends on the dismiss date, a contact-us flag and
 * whether the app runs on desktop. The button callbacks open links, log analytics, or go back or
 * to an upgrade popup.
 */
using System;
using DG.Tweening;
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    public class JigOverLimitPanelController : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TextMeshProUGUI _bodyText;
        [SerializeField] private SimpleButton _closeButton;
        [Header("Buttons")]
        [SerializeField] private SimpleButton _contactUsButton;
        [SerializeField] private SimpleButton _learnMoreButton;
        [SerializeField] private SimpleButton _continueButton;
        [SerializeField] private SimpleButton _seePricingButton;

        public void Show()
        {
            UpdatePanel();
            // Clicks and raycasts are enabled only after the fade finishes.
            _canvasGroup.DOFade(1f, 0.2f).OnComplete(() => SetCanvasGroupInteraction(true));
        }

        public void Hide()
        {
            _canvasGroup.alpha = 0;
            SetCanvasGroupInteraction(false);
        }

        private void SetCanvasGroupInteraction(bool state)
        {
            _canvasGroup.interactable = state;
            _canvasGroup.blocksRaycasts = state;
        }

        private void TurnOffButtons()
        {
            _contactUsButton.gameObject.SetActive(false);
            _learnMoreButton.gameObject.SetActive(false);
            _continueButton.gameObject.SetActive(false);
            _seePricingButton.gameObject.SetActive(false);
        }

        private void UpdatePanel()
        {
            // All four buttons are switched off first, so only the ones chosen below end up
            // visible.
            TurnOffButtons();

            var overLimitWarning = JigSingleton<DataManager>.Instance.JigData.BrandingData.OverLimitWarning;
            var maxNumberOfJigs = overLimitWarning.MaxJigs;

            // Only calendar dates are compared, with the time of day ignored. For example,
            // dismissable until the 10th and today the 8th gives 2, so continue is shown; on the
            // 10th itself it gives 0 and continue is hidden.
            var daysUntilRetry = (overLimitWarning.DismissableUntilDate.Date - DateTime.Now.Date).Days;
            var dismissable = daysUntilRetry > 0;

            _continueButton.gameObject.SetActive(dismissable);
            _contactUsButton.gameObject.SetActive(overLimitWarning.ShowContactUs);

            // Only a limit above 1 adds "s", so a limit of 0 or 1 reads "Jig".
            var jigsPluralisation = maxNumberOfJigs > 1 ? "s" : "";
            var message =
                $"The owner of this content has exceeded its limit of {maxNumberOfJigs} Jig{jigsPluralisation}. If this is your Jig, " +
                "delete old Jigs or upgrade your plan to reactivate your content.";
            if (JigSingleton<GameManager>.Instance.IsDesktop)
            {
                // isActiveAndEnabled reflects the contact-us state set just above, so pricing or
                // learn-more appears only when contact-us is hidden (or its parent is inactive).
                _seePricingButton.gameObject.SetActive(!_contactUsButton.isActiveAndEnabled);
            }
            else
            {
                _learnMoreButton.gameObject.SetActive(!_contactUsButton.isActiveAndEnabled);
            }
            _bodyText.text = message;
        }

        // Callbacks
        public void OnCloseClicked()
        {
            // Close does not call Hide; it goes through the AR panel's back handling.
            JigSingleton<UIController>.Instance.MainCanvasController.ARUIPanelController.OnBackButtonClicked();
        }

        public void OnContactUsClicked()
        {
            OpenUrlWrapper.OpenUrl("https://link.company.example/e/contact-us");
        }
        
        public void OnLearnMoreClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.company.example/help-center/create?internal-app?internal-user=1&utm_source=internal-app&utm_campaign=free+plan+jig+limit&utm_medium=app");
            JigAnalytics.LogPreviewGateLearnMoreClicked();
        }

        public void OnContinueClicked()
        {
            // Continue is visible only while the warning is still dismissable, and it just hides
            // the panel.
            Hide();
        }
        
        public void OnSeePricingClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
            JigAnalytics.LogViewerEventPopupUpgradeClicked();
        }
    }
}
