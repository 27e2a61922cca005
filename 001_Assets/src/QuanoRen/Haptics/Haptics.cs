/*
 * Offers a static haptic API in two layers: core calls taking an ImpactStyle or NotificationType,
 * and parameterless shortcuts that each forward one fixed enum value to Impact or Notification, so
 * callers need no enum argument.
 */
namespace QuanoRen.Haptics
{
    public static class Haptics
    {
        public enum ImpactStyle { Light, Medium, Heavy, Soft, Rigid }
        public enum NotificationType { Success, Warning, Error }

        // Every entry point here is a no-op.
        public static void Prepare() { }

        public static void Impact(ImpactStyle style = ImpactStyle.Medium) { }

        /// <summary>
        /// Nothing reads or clamps intensity, so any float is accepted without error.
        /// </summary>
        public static void Impact(ImpactStyle style, float intensity) // 0.0 - 1.0
        {
        }

        public static void Selection() { }

        public static void Notification(NotificationType type) { }


        /// <summary>
        /// Each shortcut adds nothing beyond its fixed style.
        /// </summary>
        public static void ImpactLight() { Impact(ImpactStyle.Light); }
        public static void ImpactMedium() { Impact(ImpactStyle.Medium); }
        public static void ImpactHeavy() { Impact(ImpactStyle.Heavy); }
        public static void ImpactSoft() { Impact(ImpactStyle.Soft); }
        public static void ImpactRigid() { Impact(ImpactStyle.Rigid); }
        public static void NotificationSuccess() { Notification(NotificationType.Success); }
        public static void NotificationWarning() { Notification(NotificationType.Warning); }
        public static void NotificationError() { Notification(NotificationType.Error); }
    }
}
