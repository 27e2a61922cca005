/*
 * Builds flat string-to-string trait dictionaries about the current user from the account
 * singleton and the Unity application, in essential, tenant, identity and profile sets. Profile
 * traits come from reflecting over the public instance fields of UserProfileAttributes, so adding
 * a field there adds a trait without touching this class. The two combined builders merge sets in
 * a fixed order, and every key gets the same first-letter lowercasing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuanoRen.Core
{
    public static class UserTraitsBuilder
    {
        /// <summary>
        /// Returns null rather than an empty dictionary when there is no profile, and the merge
        /// helper ignores that null. Passing no platform turns off exclusion, so every field is
        /// reported.
        /// </summary>
        public static Dictionary<string, string> GetUserProfileTraits(AnalyticsPlatform? platform = null)
        {
            Dictionary<string, string> traits = new Dictionary<string, string>();

            var userProfile = AccountManager.Instance.UserProfileAttributes;
            if (userProfile == null)
            {
                return null;
            }

            FieldInfo[] fields = typeof(UserProfileAttributes).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var field in fields)
            {
                // Static members such as the role table, and any List or Dictionary fields, are
                // skipped, so only scalar fields become traits.
                if (!field.IsStatic && !IsCollectionType(field.FieldType))
                {
                    if (platform.HasValue && ShouldExcludeField(field, platform.Value))
                    {
                        continue;
                    }

                    var value = field.GetValue(userProfile);
                    var analyticsNameAttr = field.GetCustomAttribute<AnalyticsNameAttribute>();
                    var traitKey = analyticsNameAttr != null
                        ? ConvertToCamelCase(analyticsNameAttr.Name)
                        : ConvertToCamelCase(field.Name);

                    // Null fields become an empty string and bools become "True" or "False". A
                    // later field that maps to the same key overwrites an earlier one.
                    var traitValue = value?.ToString() ?? "";
                    traits[traitKey] = traitValue;
                }
            }

            return traits;
        }

        public static Dictionary<string, string> GetEssentialTraits()
        {
            var traits = new Dictionary<string, string>();

            AddTrait(traits, "JigStaff", AccountManager.Instance.IsQuanoRenStaff.ToString());
            AddTrait(traits, "Platform", UnityEngine.Application.platform.ToString());
            AddTrait(traits, "AppVersion", UnityEngine.Application.version);
            AddTrait(traits, "UnityVersion", UnityEngine.Application.unityVersion);

            return traits;
        }

        public static Dictionary<string, string> GetTenantTraits()
        {
            var traits = new Dictionary<string, string>();

            AddTrait(traits, "TenantId", AccountManager.Instance.CurrentTenantId.ToString());
            AddTrait(traits, "TenantName", AccountManager.Instance.CurrentTenant?.Name ?? "");
            AddTrait(traits, "SubscriptionTier", AccountManager.Instance.SubscriptionTierDisplayName);
            AddTrait(traits, "IsPro", AccountManager.Instance.IsPro.ToString());

            return traits;
        }

        public static Dictionary<string, string> GetIdentityTraits()
        {
            var traits = new Dictionary<string, string>();

            AddTrait(traits, "AuthProvider", AccountManager.Instance.IdentityProvider?.Type.ToString() ?? "");
            AddTrait(traits, "Auth0Id", AccountManager.Instance.IdentityProvider?.UserSubject ?? "");
            AddTrait(traits, "JigUserId", AccountManager.Instance.JigUserId ?? "");
            AddTrait(traits, "Email", AccountManager.Instance.Email ?? "");

            return traits;
        }

        /// <summary>
        /// A later set overwrites an earlier one on a shared key. Profile traits are merged last
        /// and unfiltered, so they win any collision.
        /// </summary>
        public static Dictionary<string, string> GetAllTraits()
        {
            var allTraits = new Dictionary<string, string>();

            MergeDictionaries(allTraits, GetEssentialTraits());
            MergeDictionaries(allTraits, GetTenantTraits());
            MergeDictionaries(allTraits, GetIdentityTraits());
            MergeDictionaries(allTraits, GetUserProfileTraits());

            return allTraits;
        }

        /// <summary>
        /// Carries only identity traits and platform-filtered profile traits; essential and tenant
        /// traits are left out.
        /// </summary>
        public static Dictionary<string, string> GetAllTraitsForPlatform(AnalyticsPlatform platform)
        {
            var allTraits = new Dictionary<string, string>();

            MergeDictionaries(allTraits, GetIdentityTraits());
            MergeDictionaries(allTraits, GetUserProfileTraits(platform));

            return allTraits;
        }

        /// <summary>
        /// Only the first character is lowercased. For example, "SubscriptionTier" gives
        /// "subscriptionTier" and "JigUserId" gives "jigUserId".
        /// </summary>
        private static string ConvertToCamelCase(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            return char.ToLower(name[0]) + name.Substring(1);
        }

        private static void AddTrait(Dictionary<string, string> traits, string key, string value)
        {
            var traitKey = ConvertToCamelCase(key);
            traits[traitKey] = value ?? "";
        }

        private static void MergeDictionaries(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            if (source == null) return;

            foreach (var kvp in source)
            {
                target[kvp.Key] = kvp.Value;
            }
        }

        private static bool IsCollectionType(Type type)
        {
            return type.IsGenericType &&
                   (type.GetGenericTypeDefinition() == typeof(List<>) ||
                    type.GetGenericTypeDefinition() == typeof(Dictionary<,>));
        }

        private static bool ShouldExcludeField(FieldInfo field, AnalyticsPlatform platform)
        {
            var excludeAttr = field.GetCustomAttribute<ExcludeFromAnalyticsAttribute>();
            if (excludeAttr == null)
            {
                return false; // Field is not explicitly marked for exclusion
            }

            // Flag test: the field is skipped only when every bit of the requested platform is
            // among the excluded platforms. With ExcludedPlatforms = Segment and platform =
            // Segment, the AND equals platform, so the field is dropped.
            return (excludeAttr.ExcludedPlatforms & platform) == platform;
        }
    }
}
