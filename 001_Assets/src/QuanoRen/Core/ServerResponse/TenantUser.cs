using System;
using System.Linq;

namespace QuanoRen.Core.ServerResponse
{
    // A member of the team.
    [Serializable]
    public class TenantUser
    {
        public int id;
        public string email;
        public string[] roles = new string[0];

        public bool IsGuest => roles.Length == 0 || roles.All(r => r.Contains("guest"));
    }

    [Serializable]
    public class TenantUserListResponse
    {
        public TenantUser[] Users = new TenantUser[0];
    }

    public static class TenantUserExtensions
    {
        public static TenantUser[] ExcludeGuests(this TenantUser[] users) => users.Where(u => !u.IsGuest).ToArray();
    }
}
