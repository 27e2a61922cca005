/*
 * Holds the signed-in user's identity, their tenant tokens and the selected tenant, and answers
 * subscription, permission and storage questions from that state. Login paths (email and password,
 * web view, URL or signup callbacks) hand off to Security and then fetch the user profile, while
 * LoadTokenDataForUser turns a token's claims into the tenant dictionary and picks a current
 * tenant, remembering the choice in PlayerPrefs. Selecting or refreshing a tenant requests its
 * data from the server, deserializes it into CurrentTenant, applies and caches a UI style, then
 * raises TenantDataRead. Handlers registered in OnEnable drive auto-login, logout cleanup and
 * anonymous session refresh. The user-attribute methods fetch the profile, set one flag and write
 * the whole attribute block back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Boomlagoon.JSON;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Auth;
using QuanoRen.Core.Authorization.Permission;
using QuanoRen.Core.Authorization.Token;
using QuanoRen.Core.Authorization.Tenant;
using QuanoRen.Core.Config.Feature;
using QuanoRen.Core.Config.FileFormat;
using QuanoRen.Core.Config.Pricing;
using QuanoRen.Core.FileImport;
using QuanoRen.Core.ServerResponse;
using QuanoRen.Notification;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Scene singleton owning account and tenant state. Most members read _currentTenantToken or
/// CurrentTenant, so nearly every property falls back to false, 0 or a "Free" label when no tenant
/// is selected or its data has not arrived yet.
/// </summary>
public class AccountManager : JigSingleton<AccountManager>
{
    [Header("Settings")]
    public bool AutoLogin = false;
    public bool Impersonate = false;
    public string targetUserToken = null;

    /// <summary>
    /// Token of the selected tenant; null until LoadTokenDataForUser picks one, and null again
    /// after ClearTenants.
    /// </summary>
    [SerializeField] TenantToken _currentTenantToken;

    /// <summary>
    /// ToArray builds a new array on every read, so callers cannot change the dictionary through
    /// it, but each access allocates.
    /// </summary>
    public TenantToken[] TenantTokens => _tenantTokens.Values.ToArray();
    public TenantToken CurrentTenantToken => _currentTenantToken;

    [field: SerializeField]
    public Tenant CurrentTenant { get; private set; }

    // Store the current accessible users for tenant sharing.
    public TenantUserListResponse UsersInCurrentTenant = null;

    [Header("Tenant Storage Test Values")]
    public bool UseTenantStorageTestSettings = false;
    public int TestStorageLimitMB = 500;
    public int TestCurrentUsedMB = 100;

    // Pricing configuration data
    public PricingConfig PricingConfig;

    // Feature configuration data
    public FeatureConfig FeatureConfig;
    public FileFormatConfig FileFormatConfig;

    #region Tenants
    [Header("Pro account")]
    readonly Dictionary<int, TenantToken> _tenantTokens = new Dictionary<int, TenantToken>();

    /// <summary>
    /// Chosen on the login state at read time, so the returned id switches as soon as Security
    /// reports a login or logout.
    /// </summary>
    public string SessionId
    {
        get
        {
            if (!Security.IsLoggedIn())
            {
                return AnonymousSessionId;
            }

            return LoggedInSessionId;
        }
    }

    /// <summary>
    /// Set through SetSessionId; RefreshAnonymousSessionId blanks the anonymous id while a
    /// replacement is requested.
    /// </summary>
    public string AnonymousSessionId { get; private set; }
    public string LoggedInSessionId { get; private set; }

    // Subscription related.
    public SubscriptionTier TenantTier => CurrentTenant == null ? SubscriptionTier.FREE : CurrentTenant.Subscription.Tier;
    public bool IsFreeTier => TenantTier == SubscriptionTier.FREE;

    public string SubscriptionTierDisplayName => CurrentTenant == null ? "Free" : CurrentTenant.Subscription.TierTypeDisplayName;

    public string SubscriptionTierLabel
    {
        get
        {
            if (CurrentTenant == null)
            {
                return "Free";
            }

            // FREE and any tier not listed here fall through to the default label.
            switch (CurrentTenant.Subscription.Tier)
            {
                case SubscriptionTier.ORG: return "Org subscription";
                case SubscriptionTier.STARTER: return "Starter subscription";
                case SubscriptionTier.FREE:
                default: return "Free subscription";
            }
        }
    }

    /// <summary>
    /// These limits read 0 without tenant data; HasExceededMaxJigs treats a subscription MaxJigs of
    /// 0 as no cap, but refuses outright when there is no tenant.
    /// </summary>
    public int TotalSeats => CurrentTenant?.Subscription.TotalSeats ?? 0;

    public int MaxJigs => CurrentTenant?.Subscription.MaxJigs ?? 0;

    public int TeamStorageLimitMB => CurrentTenant?.Subscription.TeamStorageLimitMB ?? 0;

    public bool IsJigStatsAllowed => CurrentTenant != null && CurrentTenant.Subscription.AllowJigStats;

    public bool IsAIFeaturesEnabled => CurrentTenant != null && !CurrentTenant.Subscription.SubscriptionFeatures.GlobalAIOptOut;

    public bool HasTenantToken => _currentTenantToken != null;

    public string BillingSource => _currentTenantToken == null ? string.Empty : _currentTenantToken.billing_source;

    public bool IsNewSignup => LoginsCount == 2;

    /// <summary>
    /// Without tenant data the small-model limit from FileImportSettings applies; otherwise the
    /// subscription's MB value is returned.
    /// </summary>
    public int ModelUploadMaxSize
    {
        get
        {
            if (CurrentTenant == null)
            {
                return FileImportSettings.ModelSmallMaxSize;
            }

            return CurrentTenant.Subscription.ModelUploadMaxSizeMB;
        }
    }

    /// <summary>
    /// IsPro needs both the "pro" tenant type and an active billing status, so a pro tenant whose
    /// billing is not active gets the free extension list.
    /// </summary>
    public string[] GetAllowedModelFormats()
    {
        if (IsPro)
        {
            return FileImportSettings.AllowedModelExtensionsPro;
        }

        return FileImportSettings.AllowedModelExtensionsFree;
    }
    #endregion

    #region User profile data
    [Header("User Info")]
    public string JigUserId;
    public IdentityProvider IdentityProvider;
    public string Email;
    public string Password;
    public string Token;
    public string Space;
    public double LoginsCount; // Provided by server side. Just use as read.
    public bool EmailVerified; // Provided by server side. Just use as read.
    public UserProfileAttributes UserProfileAttributes; // Provided by server side. To update, set the local value for any of the properties then call UpsertUserProfileAttributes
    public const string USER_ATTRIBTUES_KEY = "user_attributes";
    const bool isTraceLogsForUserAttributes = false; // This is used to log all logic regarding updating user profiile, turn back to true in case there need to be tracked.

    public string DisplayName;
    public string FirstName;
    public string LastName;
    public string Nickname;
    public string DefaultNickname;

    /// <summary>
    /// Each step keeps only the text before the first occurrence of a separator, in this fixed
    /// order. Example: Email "ab.cd+x@host" gives "ab.cd+x" after '@', then "ab" after '.', no
    /// further separators remain, and title casing yields "Ab".
    /// </summary>
    public void MakeNickname()
    {
        string nn = Email;
        // A null or empty email yields DefaultNickname as is, without title casing.
        if (string.IsNullOrEmpty(nn))
        {
            Nickname = DefaultNickname;
        }
        else
        {
            Nickname = nn;

            if (Nickname.Contains("@"))
            {
                Nickname = Nickname.Substring(0, Nickname.IndexOf('@'));
            }

            if (Nickname.Contains("."))
            {
                Nickname = Nickname.Substring(0, Nickname.IndexOf('.'));
            }

            if (Nickname.Contains("-"))
            {
                Nickname = Nickname.Substring(0, Nickname.IndexOf('-'));
            }

            if (Nickname.Contains("+"))
            {
                Nickname = Nickname.Substring(0, Nickname.IndexOf('+'));
            }

            if (Nickname.Contains("_"))
            {
                Nickname = Nickname.Substring(0, Nickname.IndexOf('_'));
            }

            // Title casing uses the current thread's culture, so the result can vary between
            // locales.
            Nickname = Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(Nickname);
        }
    }

    /// <summary>
    /// Requires both a token and loaded tenant data, compares the tenant Name with a fixed string,
    /// and excludes holders of the guest role on the current token.
    /// </summary>
    public bool IsQuanoRenStaff => _currentTenantToken != null && CurrentTenant != null && CurrentTenant.Name == "QuanoRenStaff" && !IsGuest;

    /// <summary>
    /// Three cases: no token gives 0; a token with loaded tenant data gives the tenant's ID; a
    /// token whose tenant data has not arrived yet gives the token's own id.
    /// </summary>
    public int CurrentTenantId => _currentTenantToken != null ? CurrentTenant != null ? CurrentTenant.ID : _currentTenantToken.id : 0;

    // Permissions.
    public bool IsPro => _currentTenantToken != null && _currentTenantToken.tenant_type == "pro" && IsProSubscriptionActive;
    public bool IsProSubscriptionActive => _currentTenantToken != null && _currentTenantToken.IsBillingStatusActive();
    public bool IsSuperUser => _currentTenantToken != null && _currentTenantToken.rol.Contains("role_superuser1");
    public bool IsGuest => _currentTenantToken != null && _currentTenantToken.rol.Contains("role_guestviewer1");
    /// <summary>
    /// True when a current token exists and every token in the dictionary carries the guest role
    /// string.
    /// </summary>
    public bool IsGuestOnly => _currentTenantToken != null && TenantTokens.All(t => t.rol.Contains("role_guestviewer1"));
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, these read as !IsPro || (token &amp;&amp;
    /// permission): for non-pro accounts, including having no token at all, jig view, create, edit,
    /// delete and copy are all allowed; only pro accounts are checked against the token's
    /// permissions.
    /// </summary>
    public bool ViewJigsAllowed => !IsPro || _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.jigs, PermissionsAction.view);
    public bool CreateJigsAllowed => !IsPro || _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.jigs, PermissionsAction.create);
    public bool EditJigsAllowed => !IsPro || _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.jigs, PermissionsAction.edit);
    public bool DeleteJigsAllowed => !IsPro || _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.jigs, PermissionsAction.delete);
    public bool CopyJigsAllowed => !IsPro || _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.jigs, PermissionsAction.copy);
    /// <summary>
    /// Library permissions have no non-pro bypass; they require a token that carries the
    /// permission.
    /// </summary>
    public bool AddLibraryModelAllowed => _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.library, PermissionsAction.create);
    public bool EditLibraryModelAllowed => _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.library, PermissionsAction.edit);
    public bool DeleteLibraryModelAllowed => _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.library, PermissionsAction.delete);

    public bool ManageTenantAllowed => _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.tenant, PermissionsAction.manage);

    public bool IsTeamAdmin => _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.tenant_jigs, PermissionsAction.manage);

    /// <summary>
    /// Requires manage permission on the tenant and a subscription ManagedByType equal to the
    /// team_manager enum name; a null tenant makes the null-conditional comparison false.
    /// </summary>
    public bool IsTenantBillingContact => _currentTenantToken != null && ManageTenantAllowed && CurrentTenant?.Subscription.ManagedByType == ManagedByType.team_manager.ToString();

    public bool OfflineModeAllowed => IsPro && _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.jigs, PermissionsAction.offline);

    // On the navigation bar we have to disable the Button at leas one of library features are not available.
    public bool ViewTenantLibraryAllowed => IsPro && _currentTenantToken.HasPermission(TokenPermission.library, PermissionsAction.view);

    // On the navigation bar we have to disable the Dashboard button when at least at the dashboard features are not available.
    public bool DashboardLoginAllowed => IsPro && _currentTenantToken.HasPermission(TokenPermission.dashboard, PermissionsAction.login);

    /// <summary>
    /// Unlike the jig properties, this also needs loaded tenant data, and pro status plays no part.
    /// </summary>
    public bool ViewTeamJigsAllowed => CurrentTenant != null && _currentTenantToken != null && _currentTenantToken.HasPermission(TokenPermission.tenant_jigs, PermissionsAction.view);

    // tenant/hide-properties-picker controlled.
    public bool IsPropertyPanelAllowed => CurrentTenant != null && CurrentTenant.Subscription.AllowWorkshopPropertyPanel;

    #endregion

    #region User Account Methods
    /// <summary>
    /// Restores the stored token, email and first name from PlayerPrefs; "token" and "email" are
    /// the keys SetLoginPlayerPrefs writes and OnUserLoggedOut deletes.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        Security.AuthToken = PlayerPrefs.GetString("token", string.Empty);
        Email = PlayerPrefs.GetString("email", string.Empty);
        FirstName = PlayerPrefs.GetString("FirstName", string.Empty);
    }

    /// <summary>
    /// Handler for the three app-version events registered in OnEnable. It does nothing unless
    /// AutoLogin is on and nobody is logged in; the impersonation token takes precedence over the
    /// stored one, and if neither is present no login is attempted.
    /// </summary>
    void AutoLoginCanProceed(object sender, object data)
    {
        if (AutoLogin && !Security.IsLoggedIn())
        {
            if (Impersonate && !string.IsNullOrEmpty(targetUserToken))
            {
                Security.LoginWithToken(targetUserToken);
            }

            else if (!string.IsNullOrEmpty(Security.AuthToken))
            {
                Security.LoginWithToken(Security.AuthToken);
            }
        }
    }

    /// <summary>
    /// FirstName wins; otherwise the derived nickname is used if it differs from DefaultNickname,
    /// and only DefaultNickname is left without the rich-text color tag. Example: empty FirstName
    /// and Email "ab@host" give Nickname "Ab", wrapped in the tag.
    /// </summary>
    public void SetDisplayName()
    {
        if (!FirstName.IsNullOrEmpty())
        {
            DisplayName = $"<color=#959595FF>{FirstName}</color>";
        }
        else
        {
            MakeNickname();
            if (!string.IsNullOrEmpty(Nickname) && Nickname != DefaultNickname)
            {
                DisplayName = $"<color=#959595FF>{Nickname}</color>";
            }
            else
            {
                DisplayName = DefaultNickname;
            }
        }
    }

    /// <summary>
    /// Resets identity fields and, through ClearTenants, the tenant dictionary and selection. It
    /// leaves PlayerPrefs, LoginsCount and UserProfileAttributes alone; OnUserLoggedOut resets
    /// those.
    /// </summary>
    public void ClearUserData()
    {
        Token = string.Empty;
        JigUserId = string.Empty;
        IdentityProvider = new IdentityProvider("");
        EmailVerified = false;

        ClearTenants();

        Email = string.Empty;
        DisplayName = string.Empty;
        FirstName = string.Empty;
        LastName = string.Empty;
        Nickname = string.Empty;
        Password = string.Empty;
    }

    /// <summary>
    /// Token selection, loaded tenant data and the user list are cleared together, so properties
    /// that combine token and tenant, such as CurrentTenantId, cannot mix a fresh token with old
    /// tenant data.
    /// </summary>
    public void ClearTenants()
    {
        _tenantTokens.Clear();
        _currentTenantToken = null;
        CurrentTenant = null;
        UsersInCurrentTenant = null;
    }

    /// <summary>
    /// Switching flow: the same id only re-saves the preference and calls back with null; an id
    /// missing from the dictionary logs and calls back with null without changing the selection.
    /// Otherwise the token is swapped and tenant data requested; on success the id is saved and the
    /// callback handed to GetTenantUserList, and on failure the previous token is restored while
    /// CurrentTenant keeps its old data.
    /// </summary>
    public void SetTenant(int tenantId, Action<TenantUser[]> callback = null)
    {
        if (tenantId == _currentTenantToken.id)
        {
            SaveLastSelectedTenant(tenantId);
            callback?.Invoke(null);
            return;
        }

        // Cleared before either check below, so an unknown-tenant attempt still leaves the user
        // list null.
        UsersInCurrentTenant = null;

        if (!_tenantTokens.ContainsKey(tenantId))
        {
            Debug.LogError(string.Format("User is not part of this tenant (tenantId: {0})", tenantId));
            callback?.Invoke(null);
            return;
        }

        // Kept so a failed tenant request can roll the selection back.
        TenantToken previousTenantToken = _currentTenantToken;
        _currentTenantToken = _tenantTokens[tenantId];

        RequestTenantDataFromAPI((success) =>
        {
            // A null or empty string means success, the convention used by every string callback
            // in this class.
            if (success.IsNullOrEmpty())
            {
                SaveLastSelectedTenant(tenantId);
                ServerManager.Instance.GetTenantUserList(callback, true);
            }
            else
            {
                _currentTenantToken = previousTenantToken;
                callback?.Invoke(null);
            }
        });
    }

    /// <summary>
    /// Read back by LoadTokenDataForUser to restore the selection on the next login; Save flushes
    /// PlayerPrefs immediately.
    /// </summary>
    static void SaveLastSelectedTenant(int tenantId)
    {
        PlayerPrefs.SetInt("lastSelectedTenantId", tenantId);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Used when the token carries no tenants, so a stale id is not matched later.
    /// </summary>
    static void ClearLastSelectedTenant()
    {
        PlayerPrefs.DeleteKey("lastSelectedTenantId");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Login flow: clear user state, call Security.Login, store credentials according to remember,
    /// then fetch the user profile. onComplete receives null only when both the login and the
    /// profile fetch succeed; otherwise it receives the first error.
    /// </summary>
    public void LoginWithEmailAndPassword(string email, string password, bool remember, Action<string> onComplete)
    {
        Email = email;
        Password = password;
        ClearUserData();

        Security.Login(email, password, (loginError) =>
        {
            if (!loginError.IsNullOrEmpty())
            {
                onComplete?.Invoke(loginError);
            }
            else
            {
                SetLoginPlayerPrefs(remember);

                ServerManager.Instance.GetUserProfile(false, (profile, userProfileError) =>
                {
                    if (userProfileError.IsNullOrEmpty())
                    {
                        onComplete?.Invoke(null);
                    }
                    else
                    {
                        Debug.LogError($"Error retrieving the user profile for this user: {userProfileError}");
                        onComplete?.Invoke(userProfileError);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Kept so the Apple auth callbacks below can forward URIs to the active login panel.
    /// </summary>
    WebViewLoginPopupController _webLoginViewPanelController;

    public enum WebAuthBrowserState
    {
        None,
        LoggingIn
    }

    /// <summary>
    /// LoggingIn from the start of LoginWithWebView until an error, a profile result or the close
    /// callback; AppleObjCWebAuthCancelled acts only in that state.
    /// </summary>
    WebAuthBrowserState _currentWebAuthBrowserState = WebAuthBrowserState.None;

    /// <summary>
    /// onTokenRetrieved receives null or an error once the profile fetch finishes;
    /// onCloseOrComplete fires when Security reports the view closed or done. Every exit path sets
    /// the state back to None.
    /// </summary>
    public void LoginWithWebView(WebViewLoginPopupController viewPanelController, IdentityProviderType skipToIdentityProvider, string prefillEmail, bool isRemember, Action<string> onTokenRetrieved, Action onCloseOrComplete = null, string screenHint = null)
    {
        _webLoginViewPanelController = viewPanelController;
        _currentWebAuthBrowserState = WebAuthBrowserState.LoggingIn;
        ClearUserData();

        Security.LoginWithWebView(_webLoginViewPanelController, skipToIdentityProvider, prefillEmail, (error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.Log($"Something went wrong logging in and cannot get email or token.");
                onTokenRetrieved?.Invoke(error);
                _currentWebAuthBrowserState = WebAuthBrowserState.None;
                return;
            }

            SetLoginPlayerPrefs(isRemember);

            ServerManager.Instance.GetUserProfile(false, (profile, userProfileError) =>
            {
                if (userProfileError.IsNullOrEmpty())
                {
                    onTokenRetrieved?.Invoke(null);
                    _currentWebAuthBrowserState = WebAuthBrowserState.None;
                    // LoginsCount comes from the token's claims; a value of 0 or 1 triggers the
                    // signup analytics event.
                    if (LoginsCount <= 1)
                    {
                        SegmentManager.LogUserSignedUp();
                    }
                }
                else
                {
                    Debug.LogError($"Signup had an error retrieving the user profile for this user: {userProfileError}");
                    onTokenRetrieved?.Invoke(userProfileError);
                    _currentWebAuthBrowserState = WebAuthBrowserState.None;
                }
            });

        }, () =>
        {
            onCloseOrComplete?.Invoke();
            _currentWebAuthBrowserState = WebAuthBrowserState.None;
        }, screenHint);
    }

    /// <summary>
    /// With remember the email and current auth token are written and flushed; without it both keys
    /// are deleted, with no explicit Save call.
    /// </summary>
    public void SetLoginPlayerPrefs(bool remember)
    {
        if (remember)
        {
            PlayerPrefs.SetString("email", Email);
            PlayerPrefs.SetString("token", Security.AuthToken);
            PlayerPrefs.Save();
        }
        else
        {
            PlayerPrefs.DeleteKey("email");
            PlayerPrefs.DeleteKey("token");
        }
    }

    /// <summary>
    /// In the completion, icon requests are aborted, then the caller's callback runs, then user
    /// data is cleared, so the callback still sees the old user fields.
    /// </summary>
    public void LogoutUser(bool callRemoteLogout = false, bool usingClientId = false, Action onLogoutComplete = null, bool showLoading = false)
    {
        Security.LogOutClearToken(callRemoteLogout, usingClientId, () =>
        {
            ServerManager.Instance.AbortAllIconRequests();
            onLogoutComplete?.Invoke();
            ClearUserData();
            //reset to avoid displaying as if User wasn't logged in next time.
            AppOptionsPanelController.SetIgnoreMd5(false);
        }, showLoading);
    }

    /// <summary>
    /// Only one of the two ids changes per call; SessionId chooses between them by login state.
    /// </summary>
    public void SetSessionId(string sessionId, bool isLoggedInSession)
    {
        if (isLoggedInSession)
        {
            LoggedInSessionId = sessionId;
        }
        else
        {
            AnonymousSessionId = sessionId;
        }
    }

    public void ClearLoggedInSessionId()
    {
        LoggedInSessionId = string.Empty;
    }

    /// <summary>
    /// Each call bumps the generation and captures it, and a reply is applied only if no newer call
    /// has started. Example: call A takes generation 1 and call B generation 2; A's late reply sees
    /// 1 != 2 and is dropped. Until a reply lands, SessionId returns an empty string for anonymous
    /// users.
    /// </summary>
    public void RefreshAnonymousSessionId()
    {
        int generation = ++_anonymousSessionGeneration;
        AnonymousSessionId = string.Empty;

        Security.CreateJigSession(false, null, (sessionId) =>
        {
            if (generation == _anonymousSessionGeneration)
            {
                AnonymousSessionId = sessionId;
            }
        });
    }

    /// <summary>
    /// Only RefreshAnonymousSessionId reads or writes this counter.
    /// </summary>
    int _anonymousSessionGeneration;

    /// <summary>
    /// Example with MaxJigs 10: a count of 9 gives false and 10 gives true. MaxJigs 0 gives false
    /// for any count, a count of -1 with a non-zero cap gives true, and no tenant gives true.
    /// </summary>
    public bool HasExceededMaxJigs(int currentJigsCount)
    {
        if (CurrentTenant == null)
        {
            return true;
        }

        if (CurrentTenant.Subscription.MaxJigs == 0)
        {
            return false;
        }

        if (currentJigsCount == -1)
        {
            return true;
        }

        return currentJigsCount >= CurrentTenant.Subscription.MaxJigs;
    }

    /// <summary>
    /// Answers through the callback. No tenant gives false at once; otherwise the server jig count
    /// decides, and a request error counts as a refusal. Each refusal resets the banner's shown
    /// state and the "HasJigLimitExceededNotification" pref first. The loading indicator is stopped
    /// here only on refusal; on success it is left running.
    /// </summary>
    public void CanCreateNewJig(Action<bool> callback, bool showCreateJigLoading = false)
    {
        if (CurrentTenant == null)
        {
            NotificationBannerController.ResetHasShownNotification();
            PullNotificationManager.Instance.ResetNotificationPref("HasJigLimitExceededNotification");
            callback?.Invoke(false);
            return;
        }
        if (showCreateJigLoading)
        {
            LoadingIndicatorCanvasController.StartLoadingIndicator("CreatingJigIndicator", Vector3.zero, "Preparing new Jig", 0.35f);
        }

        ServerManager.Instance.RequestJigCount((count, error) =>
        {
            if (!error.IsNullOrEmpty() || HasExceededMaxJigs(count))
            {
                NotificationBannerController.ResetHasShownNotification();
                PullNotificationManager.Instance.ResetNotificationPref("HasJigLimitExceededNotification");
                callback?.Invoke(false);
                if (showCreateJigLoading)
                {
                    LoadingIndicatorCanvasController.StopLoadingIndicator("CreatingJigIndicator");
                }
            }
            else
            {
                callback?.Invoke(true);
            }
        });
    }
    #endregion

    #region Callbacks from UpConnector
    /// <summary>
    /// With a non-empty token in the query, an optional email fills the signup form and PlayerPrefs
    /// before LoginWithToken is called with false; without a token, only the "hasAccount" pref is
    /// set to 1 and saved.
    /// </summary>
    public void UserDidSignup(string query)
    {
        EventManager.TriggerEvent(Events.UserDidSignUp);
        Dictionary<string, string> parameters = JigUtilities.ParseQueryString(query);

        if (parameters.ContainsKey("token") && !parameters["token"].IsNullOrEmpty())
        {
            if (parameters.ContainsKey("email") && !parameters["email"].IsNullOrEmpty())
            {
                string email = parameters["email"];
                UIController.Instance.MainCanvasController.SignupPanelController.SetEmailText(email);
                AccountManager.Instance.Email = email;
                PlayerPrefs.SetString("email", email);
            }

            Security.LoginWithToken(parameters["token"], false);
        }
        else
        {
            PlayerPrefs.SetInt("hasAccount", 1);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Both email and token must be present and non-empty, or nothing happens. The email is
    /// URL-decoded before use.
    /// </summary>
    public void LoginFromUrl(Dictionary<string, string> queryParameters)
    {
        if (queryParameters.TryGetValue("email", out string encodedEmail) && !encodedEmail.IsNullOrEmpty() &&
            queryParameters.TryGetValue("token", out string token) && !token.IsNullOrEmpty())
        {
            string email = WebUtility.UrlDecode(encodedEmail);
            UIController.Instance.MainCanvasController.SignupPanelController.SetEmailText(email);
            AccountManager.Instance.Email = email;
            PlayerPrefs.SetString("email", email);
            Security.LoginWithToken(token, true);
            // SetupAfterLogin runs only if IsLoggedIn reports true right after LoginWithToken
            // returns; the analytics call below runs whenever both values were present.
            if (Security.IsLoggedIn())
                UIController.Instance.MainCanvasController.HomePanelController.CreatePanelController.SetupAfterLogin(null);
            JigAnalytics.LogUserLoggedInFromUrl();
        }
    }

    /// <summary>
    /// Forwards the callback URI to the panel stored by LoginWithWebView, which interprets it;
    /// without a panel it only logs.
    /// </summary>
    public void AppleObjCAuthCodeReceived(string uri)
    {
        if (_webLoginViewPanelController != null)
        {
            _webLoginViewPanelController.ProcessAuthCodeReceived(uri);
        }
        else
        {
            Debug.LogError("AccountManager AppleObjCAuthCodeReceived but no login panel is set up.");
        }
    }

    /// <summary>
    /// Outside the LoggingIn state it only logs; inside it, the URI goes through the same path as a
    /// received auth code.
    /// </summary>
    public void AppleObjCWebAuthCancelled(string uri)
    {
        if (_currentWebAuthBrowserState != WebAuthBrowserState.LoggingIn)
        {
            Debug.LogError("AccountManager AppleObjCWebAuthCancelled but not logging in.");
            return;
        }

        AppleObjCAuthCodeReceived(uri);
    }

    /// <summary>
    /// Ignored when already logged in or when the URI host is not "email-verified"; the query is
    /// unescaped before parsing. With success "true" and an email matching the stored Email
    /// case-insensitively, plus a stored password, it logs in again with remember on and opens the
    /// Create panel; otherwise it shows a "please login" message. With success "false", the message
    /// goes to SetupAfterLogin as the error.
    /// </summary>
    public void UserDidVerifyEmail(string query)
    {
        if (Security.IsLoggedIn())
        {
            return;
        }

        // System.Uri throws UriFormatException when the string is not an absolute URI, and nothing
        // here catches it.
        Uri uri = new Uri(query);
        if (uri.Host != "email-verified")
        {
            return;
        }

        Dictionary<string, string> parameters = JigUtilities.ParseQueryString(UnityWebRequest.UnEscapeURL(query));
        if (parameters.ContainsKey("success") && parameters.ContainsKey("email"))
        {
            UIController.Instance.MainCanvasController.SignupPanelController.HideEmailConfirmationPopup();

            if (parameters["success"] == "true")
            {
                if (parameters["email"].ToLower().Equals(Email.ToLower()) && !string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password))
                {
                    LoginWithEmailAndPassword(Email, Password, true, (error) =>
                    {
                        UIController.Instance.MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
                        UIController.Instance.MainCanvasController.HomePanelController.CreatePanelController.SetupAfterLogin(error);
                    });
                }
                else
                {
                    UIController.Instance.MainCanvasController.SignupPanelController.ClearForm(false, false, false);
                    UIController.Instance.MainCanvasController.SignupPanelController.ShowMessage(SignupPanelController.SignupMessageType.info, "Your account " + parameters["email"] + " has been verified. Please login again to continue.");
                }
            }
            else if (parameters["success"] == "false" && parameters.ContainsKey("message"))
            {
                UIController.Instance.MainCanvasController.HomePanelController.CreatePanelController.SetupAfterLogin(parameters["message"]);
            }
        }
    }

    /// <summary>
    /// This subscription list mirrors OnDisable exactly; a handler added to one list must be added
    /// to the other or it stays registered.
    /// </summary>
    void OnEnable()
    {
        EventManager.StartListening(Events.AppVersionSupported, AutoLoginCanProceed);
        EventManager.StartListening(Events.AppVersionUnknown, AutoLoginCanProceed);
        EventManager.StartListening(Events.AppVersionExpiringSoon, AutoLoginCanProceed);
        EventManager.StartListening(Events.UserLoggedOut, OnUserLoggedOut);
        EventManager.StartListening(Events.UserLoggedIn, OnUserLoggedIn);
        EventManager.StartListening(Events.JigDeleted, OnJigDeleted);
        EventManager.StartListening(Events.EnvironmentChanged, OnEnvironmentChanged);
    }

    void OnDisable()
    {
        EventManager.StopListening(Events.AppVersionSupported, AutoLoginCanProceed);
        EventManager.StopListening(Events.AppVersionUnknown, AutoLoginCanProceed);
        EventManager.StopListening(Events.AppVersionExpiringSoon, AutoLoginCanProceed);
        EventManager.StopListening(Events.UserLoggedOut, OnUserLoggedOut);
        EventManager.StopListening(Events.UserLoggedIn, OnUserLoggedIn);
        EventManager.StopListening(Events.JigDeleted, OnJigDeleted);
        EventManager.StopListening(Events.EnvironmentChanged, OnEnvironmentChanged);
    }

    void OnEnvironmentChanged(object arg0, object arg1)
    {
        RefreshAnonymousSessionId();
    }

    /// <summary>
    /// Runs analytics, starts the "Session" timer and upserts user attributes with no completion
    /// callback.
    /// </summary>
    void OnUserLoggedIn(object arg0, object arg1)
    {
        SegmentManager.LogUserLoggedIn();
        ActivityTimerManager.StartTimer("Session");
        UpsertUserAttributesAfterLogin(null);
    }

    /// <summary>
    /// Removes stored credentials and the selected tenant, and resets LoginsCount and attributes.
    /// In-memory user fields are cleared separately by ClearUserData in LogoutUser.
    /// </summary>
    void OnUserLoggedOut(object arg0, object arg1)
    {
        PlayerPrefs.DeleteKey("email");
        PlayerPrefs.DeleteKey("token");
        PlayerPrefs.DeleteKey("lastSelectedTenantId");
        PlayerPrefs.Save();
        LoginsCount = 0;
        UserProfileAttributes = null;

        //delete downloaded style.json for QuanoRen style1, which is set as the default style for respective env like Staging/Production/Development/etc.
        string styleFile = System.IO.Path.Combine(FileIOCore.CommonStyleFolder, "style1");
        if (System.IO.File.Exists(styleFile))
        {
            System.IO.File.Delete(styleFile);
        }
    }

    /// <summary>
    /// Refreshes only when the current tenant is flagged over its jig limit; the refresh re-reads
    /// tenant data, which reapplies the style and raises TenantDataRead.
    /// </summary>
    void OnJigDeleted(object arg0, object arg1)
    {
        // We post an update call to get the correct jigs count for style and making jig panel interactable
        if (CurrentTenant.OverLimitWarning.IsOverJigLimit)
        {
            RefreshTenantData();
        }
    }
    #endregion

    #region Tenant data
    /// <summary>
    /// Without a token it applies and caches the default style, raises TenantDataRead and completes
    /// with null, so callers get the same event and callback either way.
    /// </summary>
    public void GetTenantDataOrDefault(Action<string> onComplete)
    {
        if (_currentTenantToken != null)
        {
            RequestTenantDataFromAPI(onComplete);
        }
        else
        {
            JigUIStyle.Default.Apply();
            JigUIStyle.Default.Serialize("style1");
            EventManager.TriggerEvent(Events.TenantDataRead);
            onComplete?.Invoke(null);
        }
    }

    /// <summary>
    /// Needs a non-null current token. TenantDataRead is raised on both outcomes (on success
    /// through ReadTenantData); on failure the callback gets a user-facing message.
    /// </summary>
    void RequestTenantDataFromAPI(Action<string> onComplete)
    {
        ServerManager.Instance.RequestTenant(_currentTenantToken.id, (tenantData) =>
        {
            if (tenantData != null)
            {
                ReadTenantData(tenantData);
                onComplete?.Invoke(null);
            }
            else
            {
                EventManager.TriggerEvent(Events.TenantDataRead);
                onComplete?.Invoke("Oops! We couldn't retrieve your team's data. Please try again.");
                Debug.LogError("Error while requesting tenant data. Tenant data is null");
            }
        });
    }

    /// <summary>
    /// Unlike GetTenantDataOrDefault, a missing token only logs here and onComplete is never
    /// called.
    /// </summary>
    public void RefreshTenantData(Action<string> onComplete = null)
    {
        if (_currentTenantToken != null)
        {
            RequestTenantDataFromAPI(onComplete);
        }
        else
        {
            Debug.LogError("Couldn't refresh tenant data. Current tenant token is null");
        }
    }

    /// <summary>
    /// Style choice: guest or inactive billing gets the default style, a tenant with a style image
    /// waits for the image, and any other tenant applies its own style. With styling disabled the
    /// default pro style is forced. Whatever was chosen is then cached under "style1".
    /// </summary>
    void ReadTenantData(JSONObject tenantJson)
    {
        if (tenantJson != null)
        {
            CurrentTenant = Tenant.Deserialize(tenantJson);

            if (CurrentTenant != null && CurrentTenant.Style != null)
            {
                if (UIController.Instance.UseStyles)
                {
                    if (IsGuest || !IsProSubscriptionActive)
                    {
                        CurrentTenant.Style = JigUIStyle.Default;
                        CurrentTenant.Style.Apply();
                    }
                    else if (CurrentTenant.HasTenantStyleImage)
                    {
                        // In this branch the tenant style is not applied until the image arrives,
                        // although it is cached below right away without the logo; the callback
                        // caches and applies again once the logo is set.
                        ServerManager.Instance.RequestTenantImage(CurrentTenantId, (texture) =>
                        {
                            // The tenant can be cleared, for example by logout, before the image
                            // reply arrives, so the reply is dropped in that case.
                            if (CurrentTenant != null)
                            {
                                CurrentTenant.Style.HasCustomLogo = true;
                                CurrentTenant.Style.Images[StyleImage.LogoUrl] = texture.ToSprite();
                                CurrentTenant.Style.Serialize("style1");
                                CurrentTenant.Style.Apply();
                            }
                        });
                    }
                    else
                    {
                        CurrentTenant.Style.Apply();
                    }
                }
                else
                {
                    // Will enforce the Pro style if styling features are disabled.
                    CurrentTenant.Style = JigUIStyle.DefaultPro;
                    CurrentTenant.Style.Apply();
                }

                // Cache the current tenant style.
                CurrentTenant.Style.Serialize("style1");
            }

            // Identify runs after CurrentTenant is set and before the event, so both see the new
            // tenant.
            SegmentManager.Instance.Identify(null, null);

            EventManager.TriggerEvent(Events.TenantDataRead);
        }
    }
    #endregion

    #region Token methods
    /// <summary>
    /// Load user data from an access token. Returns 'false' if the token is invalid.
    /// </summary>
    public bool LoadTokenDataForUser(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        string data;
        try
        {
            data = TokenUtility.GetUserData(token);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Ignoring login token because it could not be decoded: {e.Message}");
            return false;
        }

        if (data == null)
        {
            return false;
        }

        var user = JSONObject.Parse(data);
        if (user == null)
        {
            return false;
        }

        var tenantTokens = new List<TenantToken>();

        // The tenant list is read from a namespaced custom claim of the decoded token.
        string key = "https://jig.space/jigtenants";
        if (user.ContainsKey(key))
        {
            var tenantsJson = user.GetArray(key);
            if (tenantsJson == null)
            {
                Debug.LogWarning("Ignoring login token because the tenant authorization claim was not an array.");
                return false;
            }

            foreach (var oTokenJson in tenantsJson)
            {
                var tenantToken = TenantToken.Deserialize(oTokenJson);
                if (tenantToken == null || !tenantToken.HasRequiredAuthorizationClaims())
                {
                    Debug.LogError(
                        $"Ignoring login token because it is missing tenant authorization claims. " +
                        $"tenantId={tenantToken?.id ?? 0}, roles={tenantToken?.rol?.Count ?? 0}, permissions={tenantToken?.permissions?.permissions?.Count ?? 0}");
                    return false;
                }

                tenantTokens.Add(tenantToken);
            }
        }

        // From here on the old state is replaced: Token is set, tenants are cleared and refilled
        // from the validated list.
        Token = token;
        ClearTenants();

        foreach (var tenantToken in tenantTokens)
        {
            _tenantTokens[tenantToken.id] = tenantToken;
        }

        int lastTenant = PlayerPrefs.GetInt("lastSelectedTenantId", 0);
        var firstNonGuestTenantToken = _tenantTokens.FirstOrDefault(tenant => !tenant.Value.rol.Contains("role_guestviewer1")).Value;

        // Example: the pref holds 7 and the tokens are 3 (non-guest) and 7 (guest). 7 is found,
        // but it is a guest while a non-guest exists, so 3 is chosen and saved. If every token is
        // a guest, the stored one is kept when found; otherwise the first in the dictionary's
        // enumeration is used.
        if (!_tenantTokens.TryGetValue(lastTenant, out _currentTenantToken) || (firstNonGuestTenantToken != null && _currentTenantToken.rol.Contains("role_guestviewer1")))
        {
            // If the last selected tenant can't be found on the list of current tenants, we select the first one unless the user has any non-guest tenant available
            if (_tenantTokens.Count > 0)
            {
                _currentTenantToken = firstNonGuestTenantToken;

                if (_currentTenantToken == null)
                {
                    _currentTenantToken = _tenantTokens.First().Value;
                }

                SaveLastSelectedTenant(_currentTenantToken.id);
            }
            else
            {
                // With no tenants the current token stays null and the stored id is removed.
                ClearLastSelectedTenant();
            }
        }

        // These claims are optional; a missing key leaves the previous field value in place, since
        // ClearTenants does not touch them. The user id arrives as a number and is stored as its
        // string form.
        key = "https://jig.space/jiguserid";
        if (user.ContainsKey(key))
        {
            JigUserId = user.GetNumber(key).ToString();
        }

        key = "https://jig.space/loginscount";
        if (user.ContainsKey(key))
        {
            LoginsCount = user.GetNumber(key);
        }

        key = "sub";
        if (user.ContainsKey(key))
        {
            IdentityProvider = new IdentityProvider(user.GetString(key));
        }

        key = "email";
        if (user.ContainsKey(key))
        {
            Email = user.GetString(key);
        }

        key = "email_verified";
        if (user.ContainsKey(key))
        {
            EmailVerified = user.GetBoolean(key);
        }

        return true;
    }
    #endregion

    #region User profile (/user) API Methods
    /// <summary>
    /// This needs to be done after login since this contains the latest HasOpenedAppXXX and EmailVerified info used in email campaign
    /// </summary>
    /// <param name="onComplete">On complete.</param>
    public void UpsertUserAttributesAfterLogin(Action<string> onComplete)
    {
        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty() || UserProfileAttributes == null)
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
                onComplete?.Invoke(null);
                return;
            }

            bool isUpdateRequired = false;

            if (EmailVerified != UserProfileAttributes.EmailVerified)
            {
                UserProfileAttributes.EmailVerified = EmailVerified;
                isUpdateRequired = true;
            }

            // The else-if chain sets at most one device flag per call, checked in the order iPad,
            // iPhone, desktop.
            if (!UserProfileAttributes.HasOpenedAppOnIPad && GameManager.Instance.AnyIpad())
            {
                UserProfileAttributes.HasOpenedAppOnIPad = true;
                isUpdateRequired = true;
            }
            else if (!UserProfileAttributes.HasOpenedAppOnIPhone && GameManager.Instance.AnyIPhone())
            {
                UserProfileAttributes.HasOpenedAppOnIPhone = true;
                isUpdateRequired = true;
            }
            else if (!UserProfileAttributes.HasOpenedAppOnDesktop && GameManager.Instance.IsDesktop)
            {
                UserProfileAttributes.HasOpenedAppOnDesktop = true;
                isUpdateRequired = true;
            }

            // These two flags only update local game and UI state; they never mark the profile for
            // an update.
            if (UserProfileAttributes.HasCompletedTutorial)
            {
                GameManager.Instance.SetTutorialSeen();
            }

            if (UserProfileAttributes.HasCompletedOnboarding)
            {
                UIController.Instance.MainCanvasController.OnboardingPanelController.SetAsSeen();
            }

            if (isUpdateRequired)
            {
                UpsertUserAttributes("saving EmailVerified and HasOpenedAppXXX for each environment", profile, onComplete);
            }
            else
            {
                LogTrace("User profile user_attributes has no change so no update required when saving EmailVerified and HasOpenedAppXXX for each environment");
                onComplete?.Invoke(null);
            }
        });
    }

    /// <summary>
    /// Pattern shared by the five methods below: skip the request when the flag is already true
    /// locally; otherwise fetch the profile, log any error without stopping, stop if the attributes
    /// are null, and write only if the flag is still false.
    /// </summary>
    public void UpsertUserAttributesHasLoadedOwnModel()
    {
        if (UserProfileAttributes?.HasLoadedOwnModel ?? false)
            return;

        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
            }

            if (UserProfileAttributes == null)
                return;

            if (!UserProfileAttributes.HasLoadedOwnModel)
            {
                UserProfileAttributes.HasLoadedOwnModel = true;
                UpsertUserAttributes("saving HasLoadedOwnModel", profile);
            }
        });
    }

    public void UpsertUserAttributesHasSavedJigWith2Steps()
    {
        if (UserProfileAttributes?.HasSavedJigWith2Steps ?? false)
            return;

        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
            }

            if (UserProfileAttributes == null)
                return;

            if (!UserProfileAttributes.HasSavedJigWith2Steps)
            {
                UserProfileAttributes.HasSavedJigWith2Steps = true;
                UpsertUserAttributes("saving HasSavedJigWith2Steps", profile);
            }
        });
    }

    public void UpsertUserAttributesCompletedTutorial()
    {
        if (UserProfileAttributes?.HasCompletedTutorial ?? false)
            return;

        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
            }

            if (UserProfileAttributes == null)
                return;

            if (!UserProfileAttributes.HasCompletedTutorial)
            {
                UserProfileAttributes.HasCompletedTutorial = true;
                UpsertUserAttributes("saving HasCompletedTutorial", profile);
            }
        });
    }

    public void UpsertUserAttributesCompletedOnBoarding()
    {
        if (UserProfileAttributes?.HasCompletedOnboarding ?? false)
            return;

        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
            }

            if (UserProfileAttributes == null)
                return;

            if (!UserProfileAttributes.HasCompletedOnboarding)
            {
                UserProfileAttributes.HasCompletedOnboarding = true;
                UpsertUserAttributes("saving HasCompletedOnboarding", profile);
            }
        });
    }

    public void UpsertUserAttributesCompletedUserProfile()
    {
        if (UserProfileAttributes?.HasCompletedUserProfile ?? false)
            return;

        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
            }

            if (UserProfileAttributes == null)
                return;

            if (!UserProfileAttributes.HasCompletedUserProfile)
            {
                UserProfileAttributes.HasCompletedUserProfile = true;
                UpsertUserAttributes("saving HasCompletedUserProfile", profile);
            }
        });
    }

    public void UpsertUserAttributesJoinedSocksWaitlist()
    {
        if (UserProfileAttributes?.HasJoinedSocksWaitlist ?? false)
            return;

        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                Debug.LogError($"Had an error getting user profile user_attributes: {error}");
            }

            if (UserProfileAttributes == null)
                return;

            if (!UserProfileAttributes.HasJoinedSocksWaitlist)
            {
                UserProfileAttributes.HasJoinedSocksWaitlist = true;
                UpsertUserAttributes("saving HasJoinedSocksWaitlist", profile);
            }
        });
    }

    /// <summary>
    /// Starts from an empty instance that is replaced when the profile holds a user_attributes
    /// object; first and last names are then read from the same profile.
    /// </summary>
    public void InitUserProfileAttributesFromProfile(JSONObject profile)
    {
        // Init a empty user profile attributes in case it is null
        UserProfileAttributes userProfileAttributes = new UserProfileAttributes();
        if (profile != null)
        {
            // The user_attributes might not exist, so we check
            var oUserAttributesProfile = profile[USER_ATTRIBTUES_KEY]?.Obj;
            if (oUserAttributesProfile != null)
            {
                userProfileAttributes = JigUtilities.TryFromJson<UserProfileAttributes>(oUserAttributesProfile.ToString());
            }
        }

        UserProfileAttributes = userProfileAttributes;
        GetFirstLastNameFromUserProfile(profile);
    }

    /// <summary>
    /// Copies the full local attributes into a freshly fetched profile and sends the whole profile
    /// back; a fetch or save error goes to onComplete unchanged.
    /// </summary>
    public void SetAllUserProfileAttributes(Action<string> onComplete)
    {
        ServerManager.Instance.GetUserProfile(true, (profile, error) =>
        {
            if (!error.IsNullOrEmpty())
            {
                onComplete?.Invoke(error);
                return;
            }

            profile[USER_ATTRIBTUES_KEY] = JSONObject.Parse(JsonUtility.ToJson(UserProfileAttributes));

            ServerManager.Instance.SetUserProfile(profile, (err) =>
            {
                if (err.IsNullOrEmpty())
                {
                    onComplete?.Invoke(null);
                }
                else
                {
                    onComplete?.Invoke(err);
                }
            });
        });
    }

    /// <summary>
    /// Replaces the entire user_attributes value with the JsonUtility serialization of the local
    /// object, so server-side keys that have no field in UserProfileAttributes are not carried
    /// over. Notifications are refreshed only after a successful save.
    /// </summary>
    void UpsertUserAttributes(string actionMessage, JSONObject profile, Action<string> onComplete = null)
    {
        profile[USER_ATTRIBTUES_KEY] = JSONObject.Parse(JsonUtility.ToJson(UserProfileAttributes));

        ServerManager.Instance.SetUserProfile(profile, (error) =>
        {
            if (error.IsNullOrEmpty())
            {
                // When the new offer notification is re-used in the future, we should make this a generic once-per-trigger notification and call this
                // in a new tutorial flow only notification. For now if we enable users being updated before seeing the notification we won't show them a new offer
                // so we'll only update notifications if they're already completed the tutorial. The alternative is prompting users to open a panel
                // which will do the user update if they haven't completed tutorial and call refresh notofications when they're logged in. That won't call
                // this update profile logic and show the notification to new users.
                PullNotificationManager.Instance.RefreshNotifications();
                LogTrace("Updated user profile user_attributes successfully when " + actionMessage);
                onComplete?.Invoke(null);
            }
            else
            {
                Debug.LogError(@"Had an error updating user profile user_attributes when " + actionMessage);
                onComplete?.Invoke(error);
            }
        });
    }

    /// <summary>
    /// Splits the name at the first space into at most two parts. Example: "X Y Z" gives first "X"
    /// and last "Y Z"; a single word sets only the first name. Names containing '@' are ignored,
    /// and empty results leave the existing fields unchanged. Non-empty parts are also copied into
    /// UserProfileAttributes, so it must be assigned before this runs.
    /// </summary>
    void GetFirstLastNameFromUserProfile(JSONObject profile)
    {
        if (profile == null)
            return;

        string firstName = string.Empty;
        string lastName = string.Empty;

        if (profile.ContainsKey("name"))
        {
            var fullName = profile["name"]?.Str;

            if (!string.IsNullOrEmpty(fullName) && !fullName.Contains("@"))
            {
                string[] names = fullName.Split(new char[] { ' ' }, 2);

                if (names != null && names.Length > 0 && !names[0].Contains("@"))
                {
                    firstName = names[0];

                    if (names.Length == 2)
                    {
                        lastName = names[1];
                    }
                }
            }
        }

        if (!firstName.IsNullOrEmpty())
        {
            FirstName = firstName;
            UserProfileAttributes.SignupFirstName = firstName;
        }

        if (!lastName.IsNullOrEmpty())
        {
            LastName = lastName;
            UserProfileAttributes.SignupLastName = lastName;
        }
    }

    // Debug logs are not emitted in the user profile logic for the time being until the new user accounts and website update is complete!
    void LogTrace(string message)
    {
        if (isTraceLogsForUserAttributes)
            Debug.Log(message);
    }
    #endregion

    #region Tenant storage methods
    /// <summary>
    /// thresholdPercentage is a fraction of the team limit, and the cast truncates. Example: a
    /// limit of 999 MB with 0.85 gives 849.15, so 849 MB; the callback reports true once used
    /// storage reaches 849 MB.
    /// </summary>
    public void HasExceededStorageThreshold(double thresholdPercentage, Action<bool> onResponseCallback)
    {
        int thresholdMB = (int)(TeamStorageLimitMB * thresholdPercentage);
        HasExceededStorage(Utility.MegaBytesToBytes(thresholdMB), onResponseCallback);
    }

    // Use this method when checking if there is enough space in the tenant storage to valide exceeded spae.
    // So pass in the file size to compare against, and this will return true is fileBytes > tenant storage left.
    // Use TenantStorageLimit if no message for the user is needed.
    public void HasExceededStorage(long bytes, Action<bool> onResponseCallback)
    {
        if (IsQuanoRenStaff && UseTenantStorageTestSettings)
        {
            bool exceeded = TestCurrentUsedMB >= Utility.BytesToMegaBytes(bytes);
            onResponseCallback?.Invoke(exceeded);
            return;
        }

        if (CurrentTenant != null)
        {
            if (IsQuanoRenStaff || CurrentTenant.Subscription.TeamStorageLimitMB < 1)
            {
                onResponseCallback?.Invoke(false);
                return;
            }

            ServerManager.Instance.GetTenantsStorageUsed((byteCount, error) =>
            {
                var usedMB = Utility.BytesToMegaBytes(byteCount);
                bool exceeded = usedMB >= Utility.BytesToMegaBytes(bytes);

                onResponseCallback?.Invoke(exceeded);
            });
        }
        else
        {
            Debug.LogError("[AccountManager] HasUsedStorageSpaceExceeded - Current tenant is null!");
            onResponseCallback?.Invoke(false);
        }
    }

    // Pass a minimum of 1 byte for the check and AccountManager will compare the storage left with the amount passed in.
    public void ValidateStorageHasSpace(Action<bool, int, int> onResponseCallback)
    {
        ValidateCanStoreFileBytes(1, onResponseCallback);
    }

    /// <summary>
    /// Example with the test values: limit 500, used 100, so 400 MB remain; a 50 MB request gives
    /// 400 &gt; 50, and the callback gets (true, 100, 500). Staff or no limit gives (true, 0, 0),
    /// no tenant gives (false, 0, 0), and the comparison is strictly greater.
    /// </summary>
    public void ValidateCanStoreFileBytes(long availableBytes, Action<bool, int, int> onResponseCallback)
    {
        if (IsQuanoRenStaff && UseTenantStorageTestSettings)
        {
            bool hasSpace = (TestStorageLimitMB - TestCurrentUsedMB) > Utility.BytesToMegaBytes(availableBytes);
            onResponseCallback?.Invoke(hasSpace, TestCurrentUsedMB, TestStorageLimitMB);
            return;
        }

        if (CurrentTenant != null)
        {
            if (IsQuanoRenStaff || CurrentTenant.Subscription.TeamStorageLimitMB < 1)
            {
                onResponseCallback?.Invoke(true, 0, 0);
                return;
            }

            ServerManager.Instance.GetTenantsStorageUsed((byteCount, error) =>
            {
                var usedMB = Utility.BytesToMegaBytes(byteCount);
                var limitMB = TeamStorageLimitMB;
                bool hasSpace = (limitMB - usedMB) > Utility.BytesToMegaBytes(availableBytes);

                onResponseCallback?.Invoke(hasSpace, usedMB, limitMB);
            });
        }
        else
        {
            Debug.LogError("[AccountManager] ValidateCanStoreFileBytes - Current tenant is null!");
            onResponseCallback?.Invoke(false, 0, 0);
        }
    }
    #endregion
}
