using System;
using System.Globalization;

namespace QuanoRen.Core.Authorization.Permission
{
    // One person's access to a jig, as the server lists it: who (AudID, AudName), what (CRUD) and until when.
    [Serializable]
    public class JigPermission
    {
        [Serializable]
        public class CRUDFlags
        {
            public bool C;
            public bool R = true;
            public bool U;
            public bool D;
        }

        public int ID;
        public int AudID;
        public string AudName;
        // "user", or "guest" for someone outside the team.
        public string Type = "user";
        public CRUDFlags CRUD = new CRUDFlags();
        // ISO 8601; empty: never.
        public string ExpiresAt = "";

        public bool IsGuest() => string.Equals(Type, "guest", StringComparison.OrdinalIgnoreCase);
    }

    [Serializable]
    public class JigPermissionArray
    {
        public JigPermission[] Items;
    }

    public static class JigPermissionExtensions
    {
        // True when the date (ISO 8601) is past; no date never expires.
        public static bool HasExpired(this string expiresAt) =>
            !string.IsNullOrEmpty(expiresAt) &&
            DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date) &&
            date <= DateTime.UtcNow;
    }
}
