namespace QuanoRen.Core.Authorization.Permission
{
    // What a token may do with a resource.
    public enum PermissionsAction
    {
        view,
        create,
        edit,
        delete,
        copy,
        manage,
        offline,
        login
    }

    // The resources a team token grants actions on.
    public enum TokenPermission
    {
        jigs,
        library,
        tenant,
        tenant_jigs,
        dashboard
    }

    // The sharing panel's team switches.
    public enum ShareSetting
    {
        TEAM_CAN_VIEW,
        TEAM_CAN_EDIT,
        ALLOW_RE_SHARING
    }
}
