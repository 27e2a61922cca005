using System.Collections.Generic;
using QuanoRen.Patterns;
using QuanoRen.UI;
using UnityEngine;

namespace QuanoRen.Notification
{
    // Builds the notices the banner pulls from the account's state. Each notice shows until the user closes it (a
    // PlayerPrefs flag named after it), and again once its flag is reset.
    public class PullNotificationManager : JigSingleton<PullNotificationManager>
    {
        public const string UpdatedEvent = "PullNotificationsUpdated";
        public const string JigLimitExceeded = "HasJigLimitExceededNotification";

        static readonly string[] AllNotifications = { JigLimitExceeded };

        public List<NotificationDetails> CurrentNotifications { get; } = new List<NotificationDetails>();

        void OnEnable()
        {
            EventManager.StartListening(Events.TenantDataRead, OnAccountChanged);
            EventManager.StartListening(Events.UserLoggedOut, OnAccountChanged);
        }

        void OnDisable()
        {
            EventManager.StopListening(Events.TenantDataRead, OnAccountChanged);
            EventManager.StopListening(Events.UserLoggedOut, OnAccountChanged);
        }

        void OnAccountChanged(object sender, object data) => RefreshNotifications();

        public void RefreshNotifications()
        {
            CurrentNotifications.Clear();
            var account = JigSingleton<AccountManager>.Instance;
            var tenant = account != null && Security.IsLoggedIn() ? account.CurrentTenant : null;

            if (tenant != null && tenant.OverLimitWarning != null && tenant.OverLimitWarning.IsOverJigLimit && !HasBeenSeen(JigLimitExceeded))
            {
                CurrentNotifications.Add(new NotificationDetails
                {
                    Name = JigLimitExceeded,
                    AlertType = "Warning",
                    Dismissible = true,
                    NotificationText = string.IsNullOrEmpty(tenant.OverLimitWarning.LimitedJigsTooltip)
                        ? "Your team is over its plan's Jig limit. <style=link>Upgrade your plan</style> to keep sharing your Jigs."
                        : tenant.OverLimitWarning.LimitedJigsTooltip,
                    NotificationAction = () => JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "JigLimitNotification"),
                });
            }

            EventManager.TriggerEvent(UpdatedEvent);
        }

        public NotificationDetails GetNextNotification() => CurrentNotifications.Count > 0 ? CurrentNotifications[0] : null;

        public void ClearNotification(NotificationDetails notification)
        {
            if (notification == null)
                return;
            PlayerPrefs.SetInt(notification.Name, 1);
            PlayerPrefs.Save();
            CurrentNotifications.Remove(notification);
            EventManager.TriggerEvent(UpdatedEvent);
        }

        public void ResetNotificationPref(string name)
        {
            PlayerPrefs.DeleteKey(name);
            PlayerPrefs.Save();
        }

        public void ResetNotificationPrefs()
        {
            foreach (string name in AllNotifications)
                PlayerPrefs.DeleteKey(name);
            PlayerPrefs.Save();
            RefreshNotifications();
        }

        static bool HasBeenSeen(string name) => PlayerPrefs.GetInt(name, 0) == 1;
    }
}
