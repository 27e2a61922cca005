using System;

namespace QuanoRen.Notification
{
    // A notice to show the user in the banner: its style (AlertType names a NotificationStyle), its text and what
    // clicking its link does.
    [Serializable]
    public class NotificationDetails
    {
        public string Name;
        public string NotificationText;
        public bool Dismissible;
        public string AlertType = "Info";

        [NonSerialized]
        public Action NotificationAction;

        public void CallNotificationAction() => NotificationAction?.Invoke();
    }
}
