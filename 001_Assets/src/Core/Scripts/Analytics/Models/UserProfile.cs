/*
 * Holds a user's sign-up answers and onboarding milestones as plain public fields. The trait
 * builder reads these fields by reflection, and their attributes choose each trait key and which
 * platforms skip the field. A fixed role table ties each role label to a role type and a
 * change-maker flag. SetSignupRole writes SignupRole and SignupType from one table row, and
 * IsCurrentRoleChangeMaker looks the stored role up in that same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core
{
    public class UserProfileAttributes
    {
        /// <summary>
        /// One immutable row of the role table. Name is both the text matched against incoming
        /// labels and the value stored in SignupRole.
        /// </summary>
        public class SignupRoleObject
        {
            public readonly string Name;
            public readonly string Type;
            public readonly bool IsChangeMaker;
            public SignupRoleObject(string name, string type, bool isChangeMaker = false)
            {
                Name = name;
                Type = type;
                IsChangeMaker = isChangeMaker;
            }
        }

        /// <summary>
        /// Lookups compare these labels with exact, case-sensitive equality. Changing a string here
        /// changes which incoming text is accepted, and a SignupRole still holding the old text
        /// will no longer be found.
        /// </summary>
        private class SignupRoleNames
        {
            public static readonly string Design = "Design";
            public static readonly string Engineer = "Engineering";
            public static readonly string Marketing = "Marketing";
            public static readonly string Sales = "Sales";
            public static readonly string Training = "Training";
            public static readonly string Product = "Product";
            public static readonly string Artist = "Artist";
            public static readonly string XREnthusiast = "XR/3D enthusiast";
            public static readonly string GameDeveloper = "Game developer";
            public static readonly string Student = "Student";
            public static readonly string UniversityMember = "University faculty member";
        }
        private static class SignupRoleTypes
        {
            public static readonly string Work = "Work";
            public static readonly string Personal = "Personal/Hobby";
            public static readonly string Education = "Education";
        }

        /// <summary>
        /// Eleven rows, of which only Marketing, Sales, Training and Product are change makers.
        /// Lookup takes the first row whose Name matches, so a duplicate name would hide the later
        /// row.
        /// </summary>
        public static readonly List<SignupRoleObject> UserRoles = new List<SignupRoleObject>(){
            {new (SignupRoleNames.Design, SignupRoleTypes.Work)},
            {new (SignupRoleNames.Engineer, SignupRoleTypes.Work)},
            {new (SignupRoleNames.Marketing, SignupRoleTypes.Work, true)},
            { new (SignupRoleNames.Sales, SignupRoleTypes.Work, true) },
            { new (SignupRoleNames.Training, SignupRoleTypes.Work, true) },
            { new (SignupRoleNames.Product, SignupRoleTypes.Work, true) },
            {new (SignupRoleNames.Artist, SignupRoleTypes.Personal) },
            {new (SignupRoleNames.XREnthusiast, SignupRoleTypes.Personal) },
            {new (SignupRoleNames.GameDeveloper, SignupRoleTypes.Personal) },
            {new (SignupRoleNames.Student, SignupRoleTypes.Education) },
            {new (SignupRoleNames.UniversityMember, SignupRoleTypes.Education) }
        };

        /// <summary>
        /// The builder lowercases only the first letter of each AnalyticsName, so these keys are
        /// already final. Fields without the attribute use their own field name instead.
        /// </summary>
        [AnalyticsName("userRole")]  public string SignupRole;
        [AnalyticsName("usecase")] public string SignupUsecase;
        /// <summary>
        /// SetSignupRole fills this field from the role table. It is left out of traits built for
        /// AnalyticsPlatform.Segment.
        /// </summary>
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)]
        [AnalyticsName("userType")] public string SignupType;
        [AnalyticsName("company")] public string SignupOrganisationName;
        [AnalyticsName("school")] public string SignupSchoolName;
        [AnalyticsName("favoriteSoftware")] public string SignupFavoriteSoftwareName;
        [AnalyticsName("firstName")] public string SignupFirstName;
        [AnalyticsName("lastName")] public string SignupLastName;

        /// <summary>
        /// For other platforms these flags are reported as "True" or "False". For example,
        /// EmailVerified becomes the key emailVerified.
        /// </summary>
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool EmailVerified;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasOpenedAppOnDesktop;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasOpenedAppOnIPhone;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasOpenedAppOnIPad;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasLoadedOwnModel;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasSavedJigWith2Steps;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasCompletedTutorial;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasCompletedOnboarding;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasCompletedUserProfile;
        [ExcludeFromAnalytics(AnalyticsPlatform.Segment)] public bool HasJoinedSocksWaitlist;

        /// <summary>
        /// True when first name, last name, organisation, use case or role is null or empty.
        /// School, favourite software and role type are not checked.
        /// </summary>
        public bool IsMissingData()
        { 
            return string.IsNullOrEmpty(SignupFirstName) || string.IsNullOrEmpty(SignupLastName) || string.IsNullOrEmpty(SignupOrganisationName) || string.IsNullOrEmpty(SignupUsecase) || string.IsNullOrEmpty(SignupRole);
        }

        /// <summary>
        /// An unknown or null role logs twice, first an error from the lookup and then this
        /// message, and gives false instead of throwing.
        /// </summary>
        public bool IsCurrentRoleChangeMaker()
        {
            SignupRoleObject signupRoleObject = GetSignupRoleObjectFromUIText(SignupRole);
            if(signupRoleObject == null)
            {
                UnityEngine.Debug.Log($"Couldn't find an object matching {SignupRole}");
                return false;
            }

            return signupRoleObject.IsChangeMaker;
        }

        /// <summary>
        /// Text that matches no row leaves both fields unchanged. For example, "Sales" sets
        /// SignupRole to "Sales" and SignupType to "Work", while "sales" matches nothing.
        /// </summary>
        public void SetSignupRole(string roleUiText)
        {
            SignupRoleObject signupRoleObject = GetSignupRoleObjectFromUIText(roleUiText);
            if(signupRoleObject != null)
            {
                SignupRole = signupRoleObject.Name;
                SignupType = signupRoleObject.Type;
            }
        }

        private SignupRoleObject GetSignupRoleObjectFromUIText(string uiText)
        {
            // string.Equals(string) is ordinal, so a null uiText matches nothing instead of
            // throwing.
            SignupRoleObject signupRoleObject =
               UserRoles.FirstOrDefault(u => u.Name.Equals(uiText));

            if (signupRoleObject == null)
            {
                UnityEngine.Debug.LogError($"Couldn't find SignupRole matching {uiText}");
                return null;
            }

            return signupRoleObject;
        }
    }
}
