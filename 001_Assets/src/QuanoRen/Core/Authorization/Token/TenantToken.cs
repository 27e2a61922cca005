using System;
using System.Collections.Generic;
using QuanoRen.Core.Authorization.Permission;
using UnityEngine;

namespace QuanoRen.Core.Authorization.Token
{
    // A signed-in user's token for one team, with the actions it grants on each resource.
    [Serializable]
    public class TenantToken
    {
        [Serializable]
        public class Grant
        {
            public string resource;
            public string[] actions;
        }

        public int id;
        public string name;
        public string token;
        public Grant[] permissions = new Grant[0];

        public bool HasPermission(TokenPermission resource, PermissionsAction action)
        {
            foreach (Grant grant in permissions)
            {
                if (grant.resource == resource.ToString() && Array.IndexOf(grant.actions ?? new string[0], action.ToString()) >= 0)
                    return true;
            }
            return false;
        }

        public static TenantToken Deserialize(string json) => JsonUtility.FromJson<TenantToken>(json);
    }

    // Reads the claims of a signed-in user's token (a JWT).
    public static class TokenUtility
    {
        public static Dictionary<string, object> GetUserData(string token)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length < 2)
                return new Dictionary<string, object>();
            string json = System.Text.Encoding.UTF8.GetString(Base64Url.Decode(parts[1]));
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        }
    }
}
