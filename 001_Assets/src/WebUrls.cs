// Addresses of the web dashboard the app opens.
public static class WebUrls
{
    public const string DASHBOARD_URL = "https://dashboard.quanoren.com";
    public const string DASHBOARD_USERS_URL = DASHBOARD_URL + "/users";
    public const string DASHBOARD_LIBRARY = DASHBOARD_URL + "/library";
    public const string DASHBOARD_CUSTOM_BRANDING = DASHBOARD_URL + "/branding";
}
