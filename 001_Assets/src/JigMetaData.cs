using System;
using System.Collections.Generic;

[Serializable]
public class JigMetaData
{
    public string Id;
    public List<string> Tags = new List<string>();

    public enum CopyPermissions
    {
        owner_user,
        owner_tenant,
        anyone
    }
}
