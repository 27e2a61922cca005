using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using QuanoRen.Core.Authorization.Permission;

// What the server keeps of a jig beside its data: name, visibility, owner, versions and features.
[Serializable]
public class JigMetaData
{
    public string Id;
    public string OriginalId;
    public int Version;
    public float FormatVersion;
    public float FormatVersionAtCreation;
    public string ProjectName;
    public string ProjectDescription;
    public string ProjectVisibility = "private";
    public string Password;
    public string DeeplinkURL;
    public string ThumbnailURL;
    public bool HasThumbnail;
    public bool HasCustomName;
    public string DateCreated;
    public string DateUpdated;
    public string Author;
    public string OwnerUserID;
    public int OwnerTenantID;
    public int Views;
    public List<string> Tags = new List<string>();
    public List<string> Categories = new List<string>();
    public float GlobalScale = 1f;
    public int DefaultLanguageIndex;
    public bool MovoEnabled;
    public bool MovoSupported;
    public bool PullApartSupported = true;
    public bool IsOldJigNoInnerParents;
    public CopyPermissions CopyableByPermission = CopyPermissions.owner_tenant;
    public JigFeatures Features = new JigFeatures();
    public JigUserActivity UserActivity = new JigUserActivity();

    public enum CopyPermissions
    {
        undefined,
        owner_user,
        owner_tenant,
        anyone,
        public_view
    }

    public enum ProState
    {
        Paid,
        Free
    }

    public enum TenantAssociationTypes
    {
        Own,
        Sharing
    }

    // Movo can run once the jig's models are supported and the jig is saved.
    public bool CanMovo => MovoSupported && !string.IsNullOrEmpty(Id);

    public bool ThumbnailExists()
    {
        return HasThumbnail || !string.IsNullOrEmpty(ThumbnailURL) && !ThumbnailURL.Contains("placeholder");
    }

    public bool IsOwnedBy(string userId)
    {
        return !string.IsNullOrEmpty(userId) && OwnerUserID == userId;
    }

    // The jig list as the server or the device store holds it: data["Projects"] is an array of metadata objects.
    public List<JigMetaData> MakeProjectList(Boomlagoon.JSON.JSONObject data, bool isJigList)
    {
        var list = new List<JigMetaData>();
        var projects = data?.GetArray("Projects");
        if (projects == null) return list;
        foreach (var value in projects)
        {
            if (value?.Obj == null) continue;
            var meta = JsonUtility.FromJson<JigMetaData>(value.Obj.ToString());
            if (meta != null && !string.IsNullOrEmpty(meta.Id)) list.Add(meta);
        }
        return list;
    }

    [Serializable]
    public class JigFeatures
    {
        public bool PullApart = true;
    }

    // Who holds the jig's edit lock, and until when.
    [Serializable]
    public class JigUserActivity
    {
        public string LockOwnerEmail;
        public string LockOwnerName;
        public string LockExpiry;

        // Locked by someone other than the signed-in user (the server lets its holder lock it again).
        public bool IsLockedBySomeone()
        {
            if (string.IsNullOrEmpty(LockOwnerEmail) || string.Equals(LockOwnerEmail, JigSingleton<AccountManager>.Instance?.Email, StringComparison.OrdinalIgnoreCase)) return false;
            return !DateTime.TryParse(LockExpiry, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiry) || expiry.ToUniversalTime() > DateTime.UtcNow;
        }

        public string GetEmailOfLockOwner()
        {
            return LockOwnerEmail ?? string.Empty;
        }

        public string GetNameOfLockOwner()
        {
            if (!string.IsNullOrEmpty(LockOwnerName)) return LockOwnerName;
            var email = GetEmailOfLockOwner();
            var at = email.IndexOf('@');
            return at > 0 ? email.Substring(0, at) : email;
        }
    }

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
