using System;
using System.Collections.Generic;

namespace QuanoRen.Core.Authorization.Permission
{
    // A team's tie to a jig, with what the team may do: "view", "edit" and "sharable-readonly" (members may share it on).
    [Serializable]
    public class TenantAssociation
    {
        public const string View = "view";
        public const string Edit = "edit";
        public const string ReShare = "sharable-readonly";

        public int TenantID;
        public string Type;
        public List<string> Permissions = new List<string>();

        public bool TeamCanView => HasPermission(View);
        public bool TeamCanEdit => HasPermission(Edit);
        public bool AllowReSharing => HasPermission(ReShare);

        public bool HasPermission(string permission) => Permissions != null && Permissions.Contains(permission);

        // Turning team access off takes editing and re-sharing with it; editing or re-sharing needs team access.
        public void SetSharingPermission(ShareSetting setting, bool isOn)
        {
            Permissions ??= new List<string>();
            string permission = setting == ShareSetting.TEAM_CAN_VIEW ? View : setting == ShareSetting.TEAM_CAN_EDIT ? Edit : ReShare;
            if (isOn)
            {
                if (!Permissions.Contains(permission))
                    Permissions.Add(permission);
                if (permission != View && !Permissions.Contains(View))
                    Permissions.Add(View);
            }
            else
            {
                Permissions.Remove(permission);
                if (permission == View)
                {
                    Permissions.Remove(Edit);
                    Permissions.Remove(ReShare);
                }
            }
        }
    }
}
