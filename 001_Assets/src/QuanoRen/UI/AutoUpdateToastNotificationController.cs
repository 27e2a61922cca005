using System;
using System.Globalization;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The desktop update toast (the toast's title, call to action and help link) that the Windows updater shows;
    /// showing it notes the time, which the updater reads to keep a day between prompts.</summary>
    public class AutoUpdateToastNotificationController : ToastNotificationController
    {
        public const string LastSeenKey = "windowsUpdatePopupLastSeen";

        public override void Show()
        {
            base.Show();
            PlayerPrefs.SetString(LastSeenKey, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
    }
}
