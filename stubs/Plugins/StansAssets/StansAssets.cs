// Stan's Assets (IOS Native / Android Native) replacement: the bits the project calls.
using System;

namespace SA.Common.Models
{
    public static class SA_Extensions_String
    {
        // string.Format that gives the format back unchanged when it does not match the arguments.
        public static string SafeStringFormat(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(format)) return "";
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }
    }
}

namespace SA.iOS.UIKit
{
    public static class ISN_UIApplication
    {
        // The address that opens the app's page of the iOS Settings app (UIApplicationOpenSettingsURLString).
        public const string OpenSettingsURLString = "app-settings:";
    }
}
