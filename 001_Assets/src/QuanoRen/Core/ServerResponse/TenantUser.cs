using System;
using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using QuanoRen.Core.Authorization.Permission;
using QuanoRen.Core.Authorization.Token;

namespace QuanoRen.Core.ServerResponse
{
    // A member of the team, with the roles and permissions the team gives them.
    [Serializable]
    public class TenantUser
    {
        public int id;
        public string email;
        public string name;
        public string[] roles = new string[0];
        public TokenPermissions permissions = new TokenPermissions();

        public int Uid => id;

        public bool IsGuest => roles == null || roles.Length == 0 || roles.All(r => r.Contains("guest"));
        public bool IsPresenter() => HasRole("role_presenter1");
        public bool IsSuperUser() => HasRole("role_superuser1");
        public bool IsTeamAdmin => permissions != null && permissions.HasPermission(TokenPermission.tenant_jigs, PermissionsAction.manage);
        public bool ManageTenantAllowed => permissions != null && permissions.HasPermission(TokenPermission.tenant, PermissionsAction.manage);

        bool HasRole(string role) => roles != null && roles.Contains(role);

        public static TenantUser Deserialize(JSONObject json)
        {
            if (json == null)
                return null;
            return new TenantUser
            {
                id = (int)json.GetNumber("id"),
                email = json.GetString("email"),
                name = json.GetString("name"),
                roles = Strings(json.GetArray("roles")).ToArray(),
                permissions = TokenPermissions.Parse(Strings(json.GetArray("permissions"))),
            };
        }

        static IEnumerable<string> Strings(JSONArray array) =>
            array?.Where(v => v?.Type == JSONValueType.String).Select(v => v.Str) ?? Enumerable.Empty<string>();
    }

    [Serializable]
    public class TenantUserListResponse
    {
        public TenantUser[] Items = new TenantUser[0];

        public static TenantUserListResponse Deserialize(JSONArray array) => new TenantUserListResponse
        {
            Items = array?.Where(v => v?.Type == JSONValueType.Object).Select(v => TenantUser.Deserialize(v.Obj)).ToArray() ?? new TenantUser[0],
        };
    }

    public static class TenantUserExtensions
    {
        public static TenantUser[] ExcludeGuests(this TenantUser[] users) => users.Where(u => !u.IsGuest).ToArray();
    }
}
