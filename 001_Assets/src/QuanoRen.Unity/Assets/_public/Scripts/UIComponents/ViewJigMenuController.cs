/*
 * Popover menu that offers different ways to view the current Jig: in-app preview, a QR code popup
 * for AR, a shared browser link, a Vision Pro popup, and a socks panel. The menu is placed at a
 * target transform whenever its visibility is set and whenever the resolution changes. A
 * pointer-down on the orbit touch pad closes it. The AR and browser routes first pass through
 * ShowSavePopup, which can ask the user to save unsaved edits. Every button handler closes the
 * menu.
 */
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Extensions;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class ViewJigMenuController : PopoverMenu
    {
        [Header("Components")]
        [SerializeField] private Button _previewButton;
        [SerializeField] private Graphic _previewButtonIcon;
        [SerializeField] private Button _viewInARButton;
        [SerializeField] private Graphic _viewInARButtonIcon;
        /// <summary>
        /// The menu copies this transform's world position.
        /// </summary>
        [SerializeField] private RectTransform _targetTransform;

        [SerializeField] private Button _comingSoonTagButton;
        [SerializeField] private Button _viewInSocksButton;
        [SerializeField] private Button _openInVisionProButton;

        public Button PreviewButton => _previewButton;
        public Button ViewInARButton => _viewInARButton;
        public Graphic ViewInARButtonIcon => _viewInARButtonIcon;
        public Graphic PreviewButtonIcon => _previewButtonIcon;

        /// <summary>
        /// Rebinds both socks buttons on every call so their listeners don't accumulate. Both open
        /// the same socks panel with the "viewMenu" source. The menu is moved to the target before
        /// the base class changes visibility.
        /// </summary>
        public override void SetVisible(bool isOn, System.Action onCloseCallback = null)
        {
            _viewInSocksButton.onClick.RemoveAllListeners();
            _viewInSocksButton.onClick.AddListener(() =>
            {
                JigSingleton<DemoManager>.Instance.ShowSocksPanel("viewMenu");
            });
            _comingSoonTagButton.onClick.RemoveAllListeners();
            _comingSoonTagButton.onClick.AddListener(() =>
            {
                JigSingleton<DemoManager>.Instance.ShowSocksPanel("viewMenu");
            });

            transform.position = _targetTransform.position;
            base.SetVisible(isOn, onCloseCallback);
        }

        /// <summary>
        /// Skips the prompt and calls back with true if there are no history changes, or if the
        /// last saved MD5 equals the current data MD5. For example, edits that were undone back to
        /// the saved state still skip the prompt. Otherwise a two-button popup asks the user to
        /// choose.
        /// </summary>
        private void ShowSavePopup(System.Action<bool> callback)
        {
            if (!JigSingleton<HistoryManager>.Instance.HasChanges || JigSingleton<DataManager>.Instance.LastSaveMd5 == JigSingleton<DataManager>.Instance.GetCurrentDataMd5())
            {
                callback?.Invoke(true);
                return;
            }

            PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;
            popup.Configure(
                "You have unsaved changes",
                "Would you like to save before viewing your Jig?",
                PopupType.Info,
                showCheckbox: false,
                checkboxLabel: "Don't show this again"
            );

            PopupButton saveButton = PopupButton.Primary(
                "Save",
                () =>
                {
                    // The callback goes straight to SaveJig, so SaveJig decides when it runs and
                    // with what value.
                    JigSingleton<GameManager>.Instance.SaveJig(callback, false, true);
                }
            );

            PopupButton noSaveButton = PopupButton.Secondary(
                "Don't save",
                () =>
                {
                    callback?.Invoke(true);
                }
            );

            popup.Show(saveButton, noSaveButton);
        }

        public void OnPreviewButtonClicked()
        {
            JigAnalytics.LogViewJigInDeviceButtonClicked();
            JigSingleton<ARManager>.Instance.ViewInAR("Workshop");
            SetVisible(false);
        }

        public void OnViewInARButtonClicked()
        {
            JigAnalytics.ViewInARButtonClicked(true);
            // The QR popup is shown whatever bool the save step reports. The menu closes right
            // away, even while the save popup is still open.
            ShowSavePopup(valid => { JigSingleton<UIController>.Instance.MainCanvasController.QRCodePopup.Show(); });
            SetVisible(false);
        }

        /// <summary>
        /// Shows the QR popup directly, without the unsaved-changes check.
        /// </summary>
        public void OnViewInARButtonClickedInTutorial()
        {
            JigAnalytics.ViewInARButtonClicked(true);
            JigSingleton<UIController>.Instance.MainCanvasController.QRCodePopup.Show();
            SetVisible(false);
        }

        public void OnOpenInBrowserButtonClicked()
        {
            JigAnalytics.LogViewJigInBrowserButtonClicked();
            // The Jig is shared first, and its deeplink URL is opened in the share's completion
            // callback, so the link is requested only after sharing.
            ShowSavePopup(valid => { JigSingleton<GameManager>.Instance.ShareJig(DataManager.JigMetaData, "JigSharedViaShareableLink", false, "&r=1", () =>
            {
                OpenUrlWrapper.OpenUrl(DataManager.JigMetaData.DeeplinkURL);
            }); });
            SetVisible(false);
        }

        public void OnOpenInVisionProButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.OpenInAvpPopupController.Show();
            JigAnalytics.ViewInVisionProButtonClicked("workshop");
            SetVisible(false);
        }

        /// <summary>
        /// Any press on the orbit touch pad closes the menu.
        /// </summary>
        private void OnPointerDown()
        {
            SetVisible(false);
        }

        /// <summary>
        /// These subscriptions are paired with OnDisable, so a disabled menu receives neither
        /// event.
        /// </summary>
        private void OnEnable()
        {
            bl_OrbitTouchPad.OnPointerDownEvent += OnPointerDown;

            EventManager.StartListening(Events.ResolutionChanged, OnResolutionChanged);
        }

        private void OnDisable()
        {
            bl_OrbitTouchPad.OnPointerDownEvent -= OnPointerDown;

            EventManager.StopListening(Events.ResolutionChanged, OnResolutionChanged);
        }

        /// <summary>
        /// Keeps the menu aligned with its target after a screen resolution change.
        /// </summary>
        private void OnResolutionChanged(object arg0, object arg1)
        {
            transform.position = _targetTransform.position;
        }
    }
}
