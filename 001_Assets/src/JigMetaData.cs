using System;

[Serializable]
public class JigMetaData
{
    public enum CopyPermissions
    {
        owner_user,
        owner_tenant,
        anyone
    }
}
