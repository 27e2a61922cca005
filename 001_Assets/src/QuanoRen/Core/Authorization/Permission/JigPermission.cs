using System;

namespace QuanoRen.Core.Authorization.Permission
{
    // One person's access to a jig, as the server lists it.
    [Serializable]
    public class JigPermission
    {
        public int ID;
        public string AudName;
        public string Type;
        public string Permission;
    }

    [Serializable]
    public class JigPermissionArray
    {
        public JigPermission[] Items;
    }
}
