// Texts the app shows in more than one place.
public static class AppStrings
{
    public static class CommonStrings
    {
        public const string SHARED_WITH_ME_ONBOARDING_TEXT = "Jigs that others share with you will appear here.";
    }

    public static class ErrorStrings
    {
        // What the server answers when the user's team blocks signing up or in with this account.
        public static string TenantBlockerMessage()
        {
            return "Your team does not allow this account";
        }
    }
}
