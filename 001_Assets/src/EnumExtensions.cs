/*
 * Turns enum values into display text. GetStringValue reads a StringValueAttribute from the
 * value's field through reflection, caches the result in a static dictionary and falls back to the
 * value's name. ToDisplayString maps copy permissions to fixed labels.
 */
using System;
using System.Collections.Generic;
using QuanoRen.Core.Attributes;

public static class EnumExtensions
{
    /// <summary>
    /// Keyed by the boxed enum, so equal numbers from different enum types stay separate; only
    /// values carrying the attribute are ever stored.
    /// </summary>
    private static readonly Dictionary<Enum, string> _stringValues 
        = new Dictionary<Enum, string>();
 
    public static string GetStringValue(this Enum e)
    {
        // Check first in our cached results...
        if (_stringValues.TryGetValue(e, out string? result))
            return result;
 
        // get all StringValue attributes for this enum value
        StringValueAttribute[] attributes = 
            (StringValueAttribute[])e.GetType()
                .GetField(e.ToString())
                .GetCustomAttributes(typeof(StringValueAttribute), false);
 
        if (attributes.Length > 0)
        {
            // we're only getting the first found...
            string value = attributes[0].Value;
 
            // ...but cache for the next time
            _stringValues.Add(e, value);
            return value;
        }
 
        // Values without the attribute are never cached, so each call repeats the reflection
        // lookup.
        return e.ToString();
    }

    public static string ToDisplayString(this JigMetaData.CopyPermissions copyPermission)
    {
        switch (copyPermission)
        {
            // Any value outside the listed cases falls through to the owner-only label.
            default:
            case JigMetaData.CopyPermissions.owner_user:
                return "Owner only";
            case JigMetaData.CopyPermissions.owner_tenant:
                return "Team only";
            case JigMetaData.CopyPermissions.anyone:
                return "Anyone can copy";
        }
        
    } 
}
