/*
 * A test panel that lets the user flip stored profile flags and view, refresh or reset pulled
 * notifications. ShowPanel stores a close callback, copies the profile flags into the toggles the
 * first time only, then shows or hides the panel. Showing rebuilds the notice list from the
 * notification manager, and hiding runs the callback once and then drops it. Each toggle handler
 * writes its new value straight back to the shared profile attributes. While the panel is enabled,
 * it also rebuilds the list whenever the PullNotificationsUpdated event fires.
 */
using System;
using System.Collections.Generic;
using QuanoRen.Notification;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class NotificationTestPanelController : AnimatingPanelController
    {
        [Header("Notification Test Setup"), SerializeField]
        private Toggle _hasOpenedDesktopAppToggle;
        [SerializeField] 
        private Toggle _hasOpenediPadAppToggle;
        [SerializeField]
        private Toggle _hasOpenediPhoneAppToggle;
        [SerializeField]
        private Toggle _hasLoadedOwnModelToggle;
        [SerializeField]
        private Toggle _hasSaved2StepJigToggle;
        [SerializeField]
        private Toggle _hasCompletedTutorialToggle;

        [Header("Notication List"), SerializeField]
        private RectTransform _noticeContentTransform;
        [SerializeField]
        private NotificationTestEntryDisplay _noticeDetailsPrefab;

        /// <summary>
        /// Entries made by the last rebuild, kept so that the next rebuild can destroy them before
        /// adding new ones.
        /// </summary>
        private List<NotificationTestEntryDisplay> _displayedNotifications = new List<NotificationTestEntryDisplay>();

        /// <summary>
        /// Set by ShowPanel and cleared once it has run on hide, so each ShowPanel call invokes it
        /// at most once.
        /// </summary>
        private Action _onCloseCallback;

        /// <summary>
        /// Once true, later ShowPanel calls keep the toggles as the user left them instead of
        /// reading the profile again.
        /// </summary>
        private bool _hasSetupAttributeToggles;

        private void Awake()
        {
            HideImmediate();
        }

        public void ShowPanel(bool show, Action callback)
        {
            _onCloseCallback = callback;
            RetrieveUserAttributes();
            SetPanelVisible(show);
        }

        private void RetrieveUserAttributes()
        {
            if (!_hasSetupAttributeToggles)
            {
                var profileAttributes = JigSingleton<AccountManager>.Instance.UserProfileAttributes;
                _hasSetupAttributeToggles = true;
                // SetIsOnWithoutNotify keeps the toggles' change events from firing, so this setup
                // doesn't call the Update handlers and write the same values back.
                _hasOpenedDesktopAppToggle.SetIsOnWithoutNotify(profileAttributes.HasOpenedAppOnDesktop);
                _hasOpenediPadAppToggle.SetIsOnWithoutNotify(profileAttributes.HasOpenedAppOnIPad);
                _hasOpenediPhoneAppToggle.SetIsOnWithoutNotify(profileAttributes.HasOpenedAppOnIPhone);
                _hasLoadedOwnModelToggle.SetIsOnWithoutNotify(profileAttributes.HasLoadedOwnModel);
                _hasSaved2StepJigToggle.SetIsOnWithoutNotify(profileAttributes.HasSavedJigWith2Steps);
                _hasCompletedTutorialToggle.SetIsOnWithoutNotify(profileAttributes.HasCompletedTutorial);
            }
        }

        public void UpdateDesktopToggle(bool value)
        {
            // Each Update handler sets one profile flag from its toggle's new value, changing the
            // shared profile object in place.
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.HasOpenedAppOnDesktop = value;
        }

        public void UpdateiPadToggle(bool value)
        {
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.HasOpenedAppOnIPad = value;
        }

        public void UpdateiPhoneToggle(bool value)
        {
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.HasOpenedAppOnIPhone = value;
        }

        public void UpdateLoadOwnModelToggle(bool value)
        {
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.HasLoadedOwnModel = value;
        }

        public void Update2StepJigToggle(bool value)
        {
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.HasSavedJigWith2Steps = value;
        }

        public void UpdateCompletedTutorialToggle(bool value)
        {
            JigSingleton<AccountManager>.Instance.UserProfileAttributes.HasCompletedTutorial = value;
        }
        
        protected override void SetPanelVisible(bool isOn)
        {
            base.SetPanelVisible(isOn);

            if (!isOn)
            {
                // The callback is cleared after it runs, so a second hide with no ShowPanel in
                // between does nothing.
                _onCloseCallback?.Invoke();
                _onCloseCallback = null;
            }
            else
            {
                DisplayCurrentNotifications();
            }
        }

        public void ShowNotificationBannerButtonClicked()
        {
            // Every banner controller in the scene is found, but only those active in the
            // hierarchy are shown.
            var banners = FindObjectsOfType<NotificationBannerController>();
            foreach (var b in banners)
            {
                if (b.gameObject.activeInHierarchy)
                {
                    b.Show();
                }
            }
        }

        public void RefreshNotifcationButtonClicked()
        {
            // The displayed list is not touched here; it is rebuilt only when the panel is shown
            // or the PullNotificationsUpdated event arrives.
            JigSingleton<PullNotificationManager>.Instance.RefreshNotifications();
        }

        private void DisplayCurrentNotifications()
        {
            // Old entries are destroyed and the list is cleared first, so repeated rebuilds don't
            // stack duplicates; with no current notifications, the panel ends up empty.
            foreach (var displayedNotification in _displayedNotifications)
            {
                Destroy(displayedNotification.gameObject);
            }
            _displayedNotifications.Clear();
            
            var notifications = JigSingleton<PullNotificationManager>.Instance.CurrentNotifications;
            foreach (var n in notifications)
            {
                // Each entry is a new copy of the prefab under the content transform, filled in
                // and then activated, so the prefab itself may be stored inactive.
                var entry = Instantiate(_noticeDetailsPrefab, _noticeContentTransform);
                entry.DisplayNotice(n);
                entry.gameObject.SetActive(true);
                _displayedNotifications.Add(entry);
            }
        }

        public void ClearNotificationButtonClicked()
        {
           JigSingleton<PullNotificationManager>.Instance.ResetNotificationPrefs();
        }

        public void OnSubtractWeekFromLastShownTimeClicked()
        {
            // Passes -7 to move the banners' last-shown time back; by the method's name, that is
            // one week.
            NotificationBannerController.AddToLastShownNotificationTime(-7);
        }
        
        private void OnEnable()
        {
            // Listening only between OnEnable and OnDisable means a disabled panel gets no rebuild
            // calls.
            EventManager.StartListening("PullNotificationsUpdated", OnPullNotificationsUpdated);
        }

        private void OnDisable()
        {
            EventManager.StopListening("PullNotificationsUpdated", OnPullNotificationsUpdated);
        }

        private void OnPullNotificationsUpdated(object arg0, object arg1)
        {
            // Both event arguments are ignored; any update triggers a full rebuild.
            DisplayCurrentNotifications();
        }
    }
}
