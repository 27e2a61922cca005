using System;

namespace QuanoRen.Core.Authorization.Permission
{
    // A team's tie to a jig: whether the team can see and edit it, and whether others may share it on.
    [Serializable]
    public class TenantAssociation
    {
        public int TenantID;
        public string Type;
        public bool TeamCanView;
        public bool TeamCanEdit;
        public bool AllowReSharing;
    }
}
