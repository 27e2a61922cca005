using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Authorization.Permission;

public partial class JigMetaData
{
    // The teams the jig belongs to or is shared with, and what each may do.
    public List<TenantAssociation> Tenants = new List<TenantAssociation>();

    // The permission the signed-in user was given on this jig, when it was shared with them.
    public JigPermission RequestUserPermission;

    private static AccountManager Account => JigSingleton<AccountManager>.Instance;

    public TenantAssociation GetTenant(int tenantId, TenantAssociationTypes type)
    {
        return Tenants?.FirstOrDefault(t => t != null && t.TenantID == tenantId && t.Type == type.ToString());
    }

    public TenantAssociation GetOrCreateTenantAssociation(int tenantId, TenantAssociationTypes type)
    {
        var association = GetTenant(tenantId, type);
        if (association != null) return association;
        association = new TenantAssociation { TenantID = tenantId, Type = type.ToString() };
        Tenants ??= new List<TenantAssociation>();
        Tenants.Add(association);
        return association;
    }

    public bool IsOwnedByUser()
    {
        return Account != null && IsOwnedBy(Account.JigUserId);
    }

    private bool IsOwnedByCurrentTeam()
    {
        return Account != null && OwnerTenantID != 0 && OwnerTenantID == Account.CurrentTenantId;
    }

    // A jig of another team that the user sees as a guest.
    public bool IsGuestJig()
    {
        return !IsOwnedByUser() && !IsOwnedByCurrentTeam() && OwnerTenantID != 0;
    }

    public bool IsSharedWithCurrentTeam()
    {
        return Account != null && GetTenant(Account.CurrentTenantId, TenantAssociationTypes.Sharing) != null;
    }

    public bool UserCanEdit()
    {
        if (IsOwnedByUser()) return true;
        if (IsOwnedByCurrentTeam() && Account.EditJigsAllowed) return true;
        if (RequestUserPermission?.CRUD != null && RequestUserPermission.CRUD.U) return true;
        return Account != null && GetTenant(Account.CurrentTenantId, TenantAssociationTypes.Sharing)?.TeamCanEdit == true;
    }

    public bool CanShareJig()
    {
        if (IsOwnedByUser() || IsOwnedByCurrentTeam()) return true;
        return Account != null && GetTenant(Account.CurrentTenantId, TenantAssociationTypes.Sharing)?.AllowReSharing == true;
    }

    public bool DeleteJigAllowed()
    {
        return IsOwnedByUser() || IsOwnedByCurrentTeam() && Account.DeleteJigsAllowed;
    }
}
