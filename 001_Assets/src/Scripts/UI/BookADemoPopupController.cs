/*
 * Popup that plays a short video with a title and description chosen by PopupType, and offers a
 * button that opens a fixed booking page. Show returns early unless the app is in the Puck view;
 * HERE_TO_HELP also needs the create panel to be on Tutorials. When the checks pass, Show marks
 * the popup as seen in PlayerPrefs, fills the UI, restarts the video and shows the panel. When the
 * clip reaches its end, the video area is hidden and the panel height is tweened down. The popup
 * closes itself on logout, on leaving the home panel or on a home tab change, through listeners
 * that exist only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.Video;
using DG.Tweening;
using TMPro;
using QuanoRen.Core.UI;
using View = GameManager.AppView;

namespace QuanoRen.UI
{
    public class BookADemoPopupController : PopupBase
    {
        public enum PopupType
        {
            LIVE_DEMO,
            HERE_TO_HELP
        }

        [SerializeField] private VideoClip _liveDemoVideoClip = null;
        [SerializeField] private VideoClip _hereToHelpVideoClip = null;

        [SerializeField] private VideoPlayer _videoPlayer = null;
        [SerializeField] private TextMeshProUGUI _titleLabel = null;
        [SerializeField] private TextMeshProUGUI _descriptionLabel = null;
        [SerializeField] private GameObject _videoMask = null;
        /// <summary>
        /// Panel heights used while the video is visible and after it has ended. SetupUI applies
        /// the first one and OnVideoEnd tweens to the second.
        /// </summary>
        [SerializeField] private float _minHeightWithVideo;
        [SerializeField] private float _minHeightWithoutVideo;

        private const string _liveDemoTitle = "Want to get a live demo?";
        private const string _liveDemoDescription = "Hi, we’re here to help, this is what a typical demo looks like, book your demo below!";
        private const string _hereToHelpTitle = "We’re here to help";
        private const string _hereToHelpDescription = "Book a free onboarding call to get expert guidance and make the most of your first steps with the app.";

        public void Show(PopupType popupType)
        {
            switch (popupType)
            {
                case PopupType.LIVE_DEMO:
                    if (JigSingleton<GameManager>.Instance.CurrentView != View.Puck)
                    {
                        return;
                    }
                    break;
                case PopupType.HERE_TO_HELP:
                    if (JigSingleton<GameManager>.Instance.CurrentView != View.Puck ||
    CreatePanelController.CurrentPanelType != CreatePanelController.PanelType.Tutorials)
                    {
                        return;
                    }
                    break;
                default:
                    break;
            }

            // The flag is written only after the view checks pass, so a call that returns early
            // does not mark the popup as seen.
            PlayerPrefs.SetInt("bookADemoPopupSeen", 1);

            SetupUI(popupType);

            // Removing the handler before adding it keeps a single OnVideoEnd subscription when
            // Show runs more than once.
            _videoPlayer.loopPointReached -= OnVideoEnd;
            _videoPlayer.loopPointReached += OnVideoEnd;
            // Stopping, clearing the target texture and then playing starts the chosen clip from
            // the beginning. The previous frame is wiped instead of staying on screen.
            _videoPlayer.Stop();
            if (_videoPlayer.targetTexture != null)
            {
                _videoPlayer.targetTexture.Clear();
            }
            _videoPlayer.Play();
            base.Show();
        }

        public override void Hide()
        {
            // The handler is removed before the player stops, so a clip end after hiding cannot
            // reshape the closed panel.
            _videoPlayer.loopPointReached -= OnVideoEnd;
            base.Hide();

            _videoPlayer.Stop();
            if (_videoPlayer.targetTexture != null)
            {
                _videoPlayer.targetTexture.Clear();
            }
        }

        private void SetupUI(PopupType popupType)
        {
            // Each Show resets the mask and height to the with-video layout, which undoes any
            // shrink applied by an earlier OnVideoEnd.
            _videoMask.SetActive(true);
            _rect.sizeDelta = new Vector2(_rect.sizeDelta.x, _minHeightWithVideo);
            switch (popupType)
            {
                case PopupType.LIVE_DEMO:
                    _videoPlayer.clip = _liveDemoVideoClip;
                    _titleLabel.text = _liveDemoTitle;
                    _descriptionLabel.text = _liveDemoDescription;
                    break;
                case PopupType.HERE_TO_HELP:
                    _videoPlayer.clip = _hereToHelpVideoClip;
                    _titleLabel.text = _hereToHelpTitle;
                    _descriptionLabel.text = _hereToHelpDescription;
                    break;
            }
        }

        /// <summary>
        /// Opens a fixed booking page through the shared URL helper. The popup stays open.
        /// </summary>
        public void OnBookADemoButtonClicked()
        {
            string bookADemoUrl = "https://www.vendor.example/pricing#book-a-demo";
            OpenUrlWrapper.OpenUrl(bookADemoUrl);
        }

        private void OnUserLoggedOut(object sender, object data)
        {
            Hide();
        }

        private void OnExitingHomePanel(object arg0, object arg1)
        {
            Hide();
        }

        private void OnHomePanelTabChanged(object sender, object data)
        {
            Hide();
        }

        private void OnVideoEnd(VideoPlayer vp)
        {
            // The mask is hidden even when _rect is gone. Only the height tweens, over 0.5
            // seconds, and the current width is kept.
            _videoMask.SetActive(false);

            // The Unity null check stops the tween from touching a destroyed RectTransform.
            if (!_rect)
            {
                return;
            }

            DOTween
                .To(() => _rect.sizeDelta, x => _rect.sizeDelta = x, new Vector2(_rect.sizeDelta.x, _minHeightWithoutVideo), 0.5f)
                .SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// Each listener added here is removed in OnDisable, so the auto-close reactions apply only
        /// while the object is active.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.ExitingHomePanel, OnExitingHomePanel);
            EventManager.StartListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StartListening(Events.HomePanelTabChanged, OnHomePanelTabChanged);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.ExitingHomePanel, OnExitingHomePanel);
            EventManager.StopListening(Events.UserLoggedOut, OnUserLoggedOut);
            EventManager.StopListening(Events.HomePanelTabChanged, OnHomePanelTabChanged);
        }
    }
}
