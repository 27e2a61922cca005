using System;
using Best.HTTP;
using Boomlagoon.JSON;
using QuanoRen;
using QuanoRen.Core.Auth;
using QuanoRen.Core.Authorization.Token;
using QuanoRen.UI;
using UnityEngine;

// The signed-in state: the user's access token (from /oauth/token, a web sign-in or a link), the token of a
// password-protected jig, sign-up, sign-out and the analytics session.
public static class Security
{
    public const string WebLoginRedirectUri = "quanoren://auth";

    static bool _isLoggedIn;

    public static string AuthToken { get; set; } = string.Empty;
    public static bool HasAuthToken => !string.IsNullOrEmpty(AuthToken);

    public static string JigPasswordToken { get; set; }
    public static bool HasJigPasswordToken => !string.IsNullOrEmpty(JigPasswordToken);

    public static string Username => AccountManager.Instance != null ? AccountManager.Instance.Email : string.Empty;

    static string TokenUrl => ServerIOCore.JigAPIUrl + "/oauth/token";
    static string SignUpUrl => ServerIOCore.JigAPIUrl + "/oauth/signup";
    static string LogoutUrl => ServerIOCore.JigAPIUrl + "/oauth/logout";
    static string AuthorizeUrl => ServerIOCore.JigAPIUrl + "/authorize";
    static string SessionsUrl => ServerIOCore.JigAPIUrl + "/sessions/v1";

    public static bool IsLoggedIn() => _isLoggedIn && HasAuthToken;

    public static void Login(string email, string password, Action<string> onComplete)
    {
        var body = new JSONObject
        {
            { "grant_type", "password" },
            { "username", email ?? string.Empty },
            { "password", password ?? string.Empty },
        };
        RequestToken(body, onComplete);
    }

    // Signs in with a token the app already holds (saved, or from a link); remember keeps it for the next start.
    public static void LoginWithToken(string token, bool remember = true)
    {
        if (!TryUseToken(token))
        {
            Debug.LogWarning("The saved sign-in is no longer valid; please sign in again.");
            return;
        }

        AccountManager.Instance.SetLoginPlayerPrefs(remember);
        ServerManager.Instance.GetUserProfile(false, (profile, error) =>
        {
            if (!string.IsNullOrEmpty(error))
                Debug.LogWarning(error);
        });
    }

    // Opens the identity provider's page; the redirect's code is exchanged for a token.
    public static void LoginWithWebView(WebViewLoginPopupController popup, IdentityProviderType identityProvider, string prefillEmail,
        Action<string> onComplete, Action onCloseOrComplete = null, string screenHint = null)
    {
        string url = AuthorizeUrl + "?response_type=code&redirect_uri=" + Uri.EscapeDataString(WebLoginRedirectUri);
        if (identityProvider != IdentityProviderType.Unknown)
            url += "&connection=" + Uri.EscapeDataString(identityProvider.ToString());
        if (!string.IsNullOrEmpty(prefillEmail))
            url += "&login_hint=" + Uri.EscapeDataString(prefillEmail);
        if (!string.IsNullOrEmpty(screenHint))
            url += "&screen_hint=" + Uri.EscapeDataString(screenHint);

        if (popup == null)
        {
            onComplete?.Invoke("The sign-in page could not be opened.");
            onCloseOrComplete?.Invoke();
            return;
        }

        popup.Show(url, code =>
        {
            var body = new JSONObject
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", WebLoginRedirectUri },
            };
            RequestToken(body, error =>
            {
                onComplete?.Invoke(error);
                onCloseOrComplete?.Invoke();
            });
        });
    }

    public static void SignUp(string email, string password, Action<string> onComplete)
    {
        var body = new JSONObject
        {
            { "email", email ?? string.Empty },
            { "password", password ?? string.Empty },
        };
        var request = new HTTPRequest(new Uri(SignUpUrl), HTTPMethods.Post, (req, res) =>
        {
            if (res != null && res.IsSuccess)
                onComplete?.Invoke(null);
            else
                onComplete?.Invoke(ErrorOf(res, "We couldn't create your account. Please try again."));
        });
        request.AddHeader("Content-Type", "application/json");
        request.AddRawData(body.ToString());
        request.SendWithLog();
    }

    public static void LogOutClearToken(bool callRemoteLogout, bool usingClientId, Action onComplete, bool showLoading = false)
    {
        if (callRemoteLogout && HasAuthToken)
        {
            if (showLoading)
                LoadingIndicatorCanvasController.StartLoadingIndicator("LogoutIndicator", "Signing out...");
            var request = new HTTPRequest(new Uri(LogoutUrl + (usingClientId ? "?client_id=" + Uri.EscapeDataString(GameManager.Instance.AppName) : "")), HTTPMethods.Post, (req, res) =>
            {
                if (showLoading)
                    LoadingIndicatorCanvasController.StopLoadingIndicator("LogoutIndicator");
                ClearToken(onComplete);
            });
            request.AddHeader("Authorization", "Bearer " + AuthToken);
            request.SendWithLog();
            return;
        }

        ClearToken(onComplete);
    }

    // A new analytics session (signed in or anonymous) from the back end.
    public static void CreateJigSession(bool isLoggedInSession, string jigId, Action<string> onComplete)
    {
        var request = new HTTPRequest(new Uri(SessionsUrl), HTTPMethods.Post, (req, res) =>
        {
            string sessionId = res != null && res.IsSuccess ? JSONObject.Parse(res.DataAsText)?.GetString("sessionId") : string.Empty;
            onComplete?.Invoke(sessionId ?? string.Empty);
        });
        if (isLoggedInSession && IsLoggedIn())
            request.AddHeader("Authorization", "Bearer " + AuthToken);
        if (!string.IsNullOrEmpty(jigId))
            request.AddRawData(new JSONObject { { "jigId", jigId } }.ToString());
        request.SendWithLog();
    }

    // No system proxy panel here: the proxy comes from the environment.
    public static void ShowProxySetup()
    {
        string proxy = Environment.GetEnvironmentVariable("HTTPS_PROXY") ?? Environment.GetEnvironmentVariable("HTTP_PROXY");
        Debug.Log(string.IsNullOrEmpty(proxy) ? "No proxy is set (HTTPS_PROXY / HTTP_PROXY)." : "Proxy in use: " + proxy);
    }

    static void RequestToken(JSONObject body, Action<string> onComplete)
    {
        var request = new HTTPRequest(new Uri(TokenUrl), HTTPMethods.Post, (req, res) =>
        {
            if (res == null || !res.IsSuccess)
            {
                onComplete?.Invoke(ErrorOf(res, "We couldn't sign you in. Please check your connection and try again."));
                return;
            }

            string token = JSONObject.Parse(res.DataAsText)?.GetString("access_token");
            onComplete?.Invoke(TryUseToken(token) ? null : "We couldn't sign you in. Please try again.");
        });
        request.AddHeader("Content-Type", "application/json");
        request.AddRawData(body.ToString());
        request.SendWithLog();
    }

    // Takes the token as the signed-in user's when it decodes and has not expired.
    static bool TryUseToken(string token)
    {
        if (string.IsNullOrEmpty(token) || TokenUtility.HasExpired(token) || !AccountManager.Instance.LoadTokenDataForUser(token))
            return false;

        AuthToken = token;
        _isLoggedIn = true;
        CreateJigSession(true, null, sessionId => AccountManager.Instance.SetSessionId(sessionId, true));
        EventManager.TriggerEvent(Events.UserLoggedIn);
        AccountManager.Instance.GetTenantDataOrDefault(null);
        return true;
    }

    static void ClearToken(Action onComplete)
    {
        bool wasLoggedIn = _isLoggedIn;
        _isLoggedIn = false;
        AuthToken = string.Empty;
        JigPasswordToken = null;
        AccountManager.Instance.ClearLoggedInSessionId();
        onComplete?.Invoke();
        if (wasLoggedIn)
            EventManager.TriggerEvent(Events.UserLoggedOut);
    }

    static string ErrorOf(HTTPResponse response, string fallback)
    {
        if (response == null)
            return fallback;
        var json = JSONObject.Parse(response.DataAsText ?? "");
        foreach (string key in new[] { "error_description", "message", "error" })
        {
            string message = json?.GetString(key);
            if (!string.IsNullOrEmpty(message))
                return message;
        }
        return fallback;
    }
}
