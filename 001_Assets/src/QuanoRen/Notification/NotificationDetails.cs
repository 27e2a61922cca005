using System;

namespace QuanoRen.Notification
{
    // A notice pulled from the server to show the user.
    [Serializable]
    public class NotificationDetails
    {
        public string Name;
        public string NotificationText;
        public bool Dismissible;
    }
}
