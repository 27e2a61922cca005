/*
 * Shows the next pull notification as a banner, styled by its alert type, and refreshes whenever
 * the component is enabled or a "PullNotificationsUpdated" event fires. CheckForNotifications asks
 * PullNotificationManager for the next notification, and SetNotification applies the matching
 * style, rewrites the text with click links and shows the close button only for dismissible
 * notifications. Whether the banner can appear is decided in the SetPanelVisible override. It
 * checks app state (example jig, tutorial, no tenant) and a static session-and-time throttle.
 * Closing the banner records the time, sets the flag and clears the notification from the manager.
 */
using System;
using SVGImporter;
using QuanoRen.Notification;
using TMPro;
using UnityEngine;
using QuanoRen.Analytics;

namespace QuanoRen.UI
{
    public class NotificationBannerController : AnimatingPanelController
    {
        [Header("Notification Banner Setup"), SerializeField]
        private SVGImage _backgroundColorImage;
        [SerializeField] 
        private SVGImage _borderColorImage;
        [Space, SerializeField] 
        private SVGImage _notificationIcon;
        [SerializeField]
        private TextMeshProUGUI _notificationText;
        [SerializeField] 
        private SVGImage _closeButton;
        [SerializeField] 
        private GameObject _featureGateProTag;

        [Header("States"), SerializeField]
        private NotificationStylesScriptableObject _notificationsStyleObject;

        [Header("Telemetry/Analytics"), SerializeField]
        private string _origin;
        
        private NotificationDetails _notification;

        /// <summary>
        /// Static, so shared by every banner instance; only OnCloseButtonClicked sets these, and
        /// ResetHasShownNotification is the only way to clear the flag.
        /// </summary>
        private static bool _hasShownNotificationThisSession;
        private static DateTime _lastShownNotificationDateTime;

        private void Awake()
        {
            HideImmediate();
        }

        private void CheckForNotifications()
        {
            // Without a manager the whole object is deactivated, which also runs OnDisable and
            // unsubscribes from update events.
            if (JigSingleton<PullNotificationManager>.Instance == null)
            {
                gameObject.SetActive(false);
                return;
            }

            _notification = JigSingleton<PullNotificationManager>.Instance.GetNextNotification();

            if (_notification == null)
            {
                HideImmediate();
                return;
            }

            SetNotification(_notification);
        }

        private void SetNotification(NotificationDetails alertDetails)
        {
            // The first style whose alert type matches wins; if none matches, the visuals keep
            // whatever a previous style set.
            foreach (var notification in _notificationsStyleObject.NotificationStyles)
            {
                if (notification.AlertType != alertDetails.AlertType) continue;
                SetBannerVisuals(notification);
                break;
            }

            _notificationText.text = IncludeLinkTag(alertDetails.NotificationText);
            _closeButton.gameObject.SetActive(alertDetails.Dismissible);
            SetPanelVisible(true);
        }

        protected override void SetPanelVisible(bool isOn)
        {
            // Prevents banner from appearing/staying in example jig mode, the tutorial or logged out.
            if (JigSingleton<GameManager>.Instance.IsViewingExampleJig
                || JigSingleton<UIController>.Instance.TutoController.IsTutorial
                || JigSingleton<AccountManager>.Instance.CurrentTenant == null)
            {
                base.SetPanelVisible(false);
                return;
            }
            
            if (isOn)
            {
                // Prevents offer from being redisplayed during a session or too quickly. 
                if (!_hasShownNotificationThisSession || (DateTime.UtcNow - _lastShownNotificationDateTime).Days > 6)
                {
                    base.SetPanelVisible(true);
                    // Logged on every successful show, including re-shows triggered by update
                    // events.
                    JigAnalytics.NotificationBannerShown(_notification.Name, _notification.NotificationText, _origin);
                    return;
                }
            }
            base.SetPanelVisible(false);
        }

        /// <summary>
        /// A positive value moves the last-shown time later, delaying the seven-day reappearance; a
        /// negative value brings it sooner. It has no effect for non-staff accounts.
        /// </summary>
        public static void AddToLastShownNotificationTime(int days)
        {
            if (JigSingleton<AccountManager>.Instance.IsQuanoRenStaff)
            {
                _lastShownNotificationDateTime = _lastShownNotificationDateTime.AddDays(days);
            }
        }

        private void SetBannerVisuals(NotificationStyle style)
        {
            _notificationIcon.vectorGraphics = style.AlertIcon;
            _notificationIcon.color = style.IconColour;
            _notificationText.color = style.TextColour;
            _closeButton.color = style.CloseButtonColour;
            _backgroundColorImage.color = style.BackgroundColour;
            _borderColorImage.color = style.BorderColour;
            _featureGateProTag.SetActive(style.ShowFeatureGateLock);
            _notificationIcon.gameObject.SetActive(!style.ShowFeatureGateLock);
        }

        private string IncludeLinkTag(string notificationText)
        {
            // Adds clickable text link tag.
            notificationText = notificationText.Contains("<style=Black Link>") ? 
                notificationText.Replace("<style=Black Link>", "<style=Black Link><link=FUNC:OnNotificationClicked>") : 
                notificationText.Replace("<style=link>", "<style=link><link=FUNC:OnNotificationClicked>");

            // Every closing style tag gets a closing link tag, whichever style it closes.
            notificationText = notificationText.Replace("</style>", "</link></style>");

            return notificationText;
        }
        
        public static void ResetHasShownNotification()
        {
            _hasShownNotificationThisSession = false;
        }

        public void OnNotificationClicked()
        {
            if (_notification != null)
            {
                JigAnalytics.NotificationBannerClicked(_notification.Name, _notification.NotificationText, _origin);
                _notification.CallNotificationAction();
            }
        }

        /// <summary>
        /// The flag and time are set only when there is a notification, but the panel is hidden in
        /// either case.
        /// </summary>
        public void OnCloseButtonClicked()
        {
            if (_notification != null)
            {
                _hasShownNotificationThisSession = true;
                _lastShownNotificationDateTime = DateTime.UtcNow;
                JigAnalytics.NotificationBannerClosed(_notification.Name, _notification.NotificationText, _origin);
                JigSingleton<PullNotificationManager>.Instance.ClearNotification(_notification);
            }

            SetPanelVisible(false);
        }
        
        private void OnEnable()
        {
            // The check runs only when logged in, but the listener is registered regardless, so
            // later updates still call CheckForNotifications.
            if (Security.IsLoggedIn())
            {
                CheckForNotifications();
            }
            EventManager.StartListening("PullNotificationsUpdated", OnPullNotificationsUpdated);
        }

        private void OnDisable()
        {
            EventManager.StopListening("PullNotificationsUpdated", OnPullNotificationsUpdated);
        }

        private void OnPullNotificationsUpdated(object arg0, object arg1)
        {
            CheckForNotifications();
        }

    }
}
