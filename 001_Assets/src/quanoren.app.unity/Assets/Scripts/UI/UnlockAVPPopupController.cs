/*
 * Popup that opens fixed external web pages from its two buttons and hides itself when the
 * workspace is exited, AR is entered, the model store panel opens or the jig settings panel
 * closes.
 */
using UnityEngine;

namespace QuanoRen.UI
{
    public class UnlockAVPPopupController : QuanoRen.Core.UI.PopupBase
    {
        public void OnTalkToUsButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://link.company.example/e/book-a-demo");
        }

        public void OnLearnMoreLinkClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.product.example/pricing");
        }

        private void OnAREntered(object arg0, object arg1)
        {
            Hide();
        }

        private void OnExitJig(object arg0, object arg1)
        {
            Hide();
        }

        private void OnModelStorePanelOpened(object arg0, object arg1)
        {
            Hide();
        }

        private void OnJigSettingsPanelClosed(object arg0, object arg1)
        {
           Hide();
        }

        /// <summary>
        /// The four subscriptions exist only while the popup is enabled; OnDisable removes the same
        /// handlers, so a disabled popup does not react to these events.
        /// </summary>
        private void OnEnable() {
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitJig);
            EventManager.StartListening(Events.EnteredAR, OnAREntered);
            EventManager.StartListening(Events.ModelStorePanelOpened, OnModelStorePanelOpened);
            EventManager.StartListening(Events.JigSettingsPanelClosed, OnJigSettingsPanelClosed);
        }

        protected override void OnDisable() {
            // Runs PopupBase's own disable logic before unsubscribing.
            base.OnDisable();
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitJig);
            EventManager.StopListening(Events.EnteredAR, OnAREntered);
            EventManager.StopListening(Events.ModelStorePanelOpened, OnModelStorePanelOpened);
            EventManager.StopListening(Events.JigSettingsPanelClosed, OnJigSettingsPanelClosed);
        }
    }
}
