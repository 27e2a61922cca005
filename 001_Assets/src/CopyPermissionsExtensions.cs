using System;

// Reads back the copy permission a dropdown shows (EnumExtensions.ToDisplayString writes it).
public static class CopyPermissionsExtensions
{
    public static JigMetaData.CopyPermissions ToCopyPermission(this string text)
    {
        foreach (JigMetaData.CopyPermissions permission in Enum.GetValues(typeof(JigMetaData.CopyPermissions)))
        {
            if (permission != JigMetaData.CopyPermissions.undefined && permission.ToDisplayString() == text) return permission;
        }
        return Enum.TryParse(text, true, out JigMetaData.CopyPermissions parsed) ? parsed : JigMetaData.CopyPermissions.undefined;
    }
}
