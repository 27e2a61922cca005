using System;
using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using QuanoRen.Core.Authorization.Permission;

namespace QuanoRen.Core.Authorization.Token
{
    // A signed-in user's claim for one team, from the access token: roles, plan type, billing and the actions
    // it grants on each resource.
    [Serializable]
    public class TenantToken
    {
        public int id;
        public string name;
        public string tenant_type = "";
        public string billing_source = "";
        public string billing_status = "";
        public List<string> rol = new List<string>();
        public TokenPermissions permissions = new TokenPermissions();

        // Paid plans count as active while the server says their billing is (or is about to be) settled.
        public bool IsBillingStatusActive() =>
            billing_status == "active" || billing_status == "trialing" || billing_status == "past_due";

        public bool HasRequiredAuthorizationClaims() =>
            id > 0 && rol != null && rol.Count > 0 && permissions?.permissions != null && permissions.permissions.Count > 0;

        public bool HasPermission(TokenPermission resource, PermissionsAction action) =>
            permissions != null && permissions.HasPermission(resource, action);

        public static TenantToken Deserialize(JSONValue value)
        {
            JSONObject json = value?.Obj;
            if (json == null)
                return null;
            var token = new TenantToken
            {
                id = json.ContainsKey("id") ? (int)json.GetNumber("id") : 0,
                name = json.GetString("name"),
                tenant_type = json.GetString("tenant_type"),
                billing_source = json.GetString("billing_source"),
                billing_status = json.GetString("billing_status"),
                rol = json.GetArray("rol")?.Where(v => v?.Type == JSONValueType.String).Select(v => v.Str).ToList() ?? new List<string>(),
            };
            JSONArray granted = json.GetObject("permissions")?.GetArray("permissions") ?? json.GetArray("permissions");
            token.permissions = TokenPermissions.Parse(granted?.Where(v => v?.Type == JSONValueType.String).Select(v => v.Str));
            return token;
        }
    }

    // The actions granted on each resource, read from "resource:action" claims.
    [Serializable]
    public class TokenPermissions
    {
        public Dictionary<TokenPermission, List<PermissionsAction>> permissions = new Dictionary<TokenPermission, List<PermissionsAction>>();

        public bool HasPermission(TokenPermission resource) => permissions != null && permissions.ContainsKey(resource);

        public bool HasPermission(TokenPermission resource, PermissionsAction action) =>
            permissions != null && permissions.TryGetValue(resource, out var actions) && actions.Contains(action);

        public static TokenPermissions Parse(IEnumerable<string> claims)
        {
            var result = new TokenPermissions();
            foreach (string claim in claims ?? Enumerable.Empty<string>())
            {
                int colon = claim.LastIndexOf(':');
                if (colon <= 0 ||
                    !Enum.TryParse(claim.Substring(0, colon), out TokenPermission resource) ||
                    !Enum.TryParse(claim.Substring(colon + 1), out PermissionsAction action))
                    continue;
                if (!result.permissions.TryGetValue(resource, out var actions))
                    result.permissions[resource] = actions = new List<PermissionsAction>();
                if (!actions.Contains(action))
                    actions.Add(action);
            }
            return result;
        }
    }

    // Reads the claims of a signed-in user's token (a JWT).
    public static class TokenUtility
    {
        // The token's claims as JSON text; null when it is not a JWT.
        public static string GetUserData(string token)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length < 2)
                return null;
            return System.Text.Encoding.UTF8.GetString(Base64Url.Decode(parts[1]));
        }

        // True when the token does not decode or its "exp" claim is past.
        public static bool HasExpired(string token)
        {
            try
            {
                JSONObject claims = JSONObject.Parse(GetUserData(token) ?? "");
                if (claims == null)
                    return true;
                if (!claims.ContainsKey("exp"))
                    return false;
                return DateTimeOffset.FromUnixTimeSeconds((long)claims.GetNumber("exp")) <= DateTimeOffset.UtcNow;
            }
            catch (FormatException)
            {
                return true;
            }
        }
    }
}
