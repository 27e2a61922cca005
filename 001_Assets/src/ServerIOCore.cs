using System;
using System.Collections.Generic;
using Best.HTTP;
using QuanoRen.Core.Pipeline;
using UnityEngine;

// The base of the app's REST client: the back end's addresses (from QUANOREN_API_URL), the request checks and
// the client's switches. ServerIOWorkshop adds the requests.
public class ServerIOCore : JigSingleton<ServerManager>
{
    public const string DefaultApiUrl = "http://127.0.0.1:5080";

    public static Environments CurrentEnvironment = Environments.Production;
    public Environments DefaultEnvironment = Environments.Production;

    public static string Domain => new Uri(JigAPIUrl).Authority;
    public static string JigAPIUrl => (Environment.GetEnvironmentVariable("QUANOREN_API_URL") is string url && url.Length > 0 ? url : DefaultApiUrl).TrimEnd('/');
    public static string JigAccountUrl => JigAPIUrl + "/account";
    public static string PublicAssetsUrl => JigAPIUrl + "/public";
    public static string JigViewerUrl => JigAPIUrl + "/viewer";
    public static string TenantsUrl => JigAPIUrl + "/tenants/v1";
    public static string UserJigListUrlV1 => JigAPIUrl + "/me/jigs";
    public static string UserJigListUrlV2 => JigAPIUrl + "/me/jigs/v2";
    public static string JigListUrlV1 => JigAPIUrl + "/jigs";
    public static string UserProfileUrl => JigAPIUrl + "/user";
    public static string PostPasswordTokenUrl => JigAPIUrl + "/tokens/v1/password";
    public static string ConfigsUrl => JigAPIUrl + "/configs/v1";
    public static string TenantJigCountTotalUrl => $"{TenantsUrl}/{AccountManager.Instance.CurrentTenantId}/jigs/count";
    public static string TenantUserJigCountTotalUrl => UserJigListUrlV1 + "/count";

    [Header("Client switches")]
    public bool IsOfflineDemo;
    public bool IsDemo;
    public bool SaveJigsToDevice;
    public bool SaveForRetailDemo;
    public bool SaveToTestFile;
    public bool DownloadForVisionPro;
    public bool DownloadOnly;
    public bool SupportOfflineJigs = true;
    public bool UseSpaces;
    public bool ForceObj;
    [NonSerialized] public bool AppearsToBeOffline;
    protected bool LoadFromResources;

    public readonly Dictionary<string, HTTPRequest> ActiveThumbnailRequests = new Dictionary<string, HTTPRequest>();
    public readonly Dictionary<string, QueuedItemRequest> QueuedItemRequests = new Dictionary<string, QueuedItemRequest>();

    public static string GetJigV4Url(string jigId) => JigListUrlV1 + "/v4/" + jigId;
    public static string SelectSaveJigUrl() => UserJigListUrlV1 + "/v4";
    public static string MakeJigUrl(string baseUrl, string jigId) => baseUrl + "/" + jigId;
    public static string GetMovoJigUrl(string jigId) => UserJigListUrlV2 + "/" + jigId + "/movo";

    public static string MakeJigThumbnailUploadUrl(string jigId, string compressionLevel, string compressionSpeed, int version, string dateUpdated) =>
        $"{UserJigListUrlV2}/{jigId}/thumbnail?compressionLevel={compressionLevel}&compressionSpeed={compressionSpeed}&version={version}&dateUpdated={Uri.EscapeDataString(dateUpdated ?? "")}";

    // A path the server gave ("/files/...") becomes an address on the API host.
    public static string AppendAPIHostToUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || url.StartsWith("http://") || url.StartsWith("https://"))
            return url;
        return JigAPIUrl + (url.StartsWith("/") ? "" : "/") + url;
    }

    // An address on any of the back ends is moved to the current one.
    public static string SetUrlToCurrentDomain(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return url;
        return JigAPIUrl + uri.PathAndQuery;
    }

    public static bool IsShortJigApiUrl(string url) => !string.IsNullOrEmpty(url) && url.StartsWith("/files/");

    public void SetCurrentEnvironment(Environments environment)
    {
        CurrentEnvironment = environment;
        EventManager.TriggerEvent(Events.EnvironmentChanged);
    }

    public void SetCurrentEnvironmentToDefault() => SetCurrentEnvironment(DefaultEnvironment);

    public void SetLoadFromResources(bool value) => LoadFromResources = value;

    public bool IsGLBExportEnabledForCurrentJig() => !ForceObj;

    public void OnUploadProgress(HTTPRequest request, long uploaded, long length) =>
        Debug.Log($"Uploaded {uploaded}/{length} to {request.Uri}");

    public void OnDownloadProgress(HTTPRequest request, long downloaded, long length) =>
        Debug.Log($"Downloaded {downloaded}/{length} from {request.Uri}");

    // True when the request reached the server and it answered with success; logs why not otherwise.
    public bool CheckRequestValidity(HTTPRequest request, HTTPResponse response, bool logErrors = true)
    {
        bool reached = response != null && request.State == HTTPRequestStates.Finished;
        AppearsToBeOffline = !reached && request.State != HTTPRequestStates.Aborted;
        if (reached && response.IsSuccess)
            return true;
        if (logErrors)
            Debug.LogWarning($"Request {request.MethodType} {request.Uri} failed: {(response != null ? response.StatusCode + " " + response.DataAsText : request.State.ToString())}");
        return false;
    }

    public void AbortRequest(string key)
    {
        if (key != null && ActiveThumbnailRequests.TryGetValue(key, out HTTPRequest request))
        {
            request.Abort();
            ActiveThumbnailRequests.Remove(key);
        }
    }

    public void AbortAllIconRequests()
    {
        foreach (HTTPRequest request in ActiveThumbnailRequests.Values)
            request.Abort();
        ActiveThumbnailRequests.Clear();
    }

    public void DeleteProject(string jigId, bool silent, bool deleteOnServer, Action<bool> callback)
    {
        if (!deleteOnServer)
        {
            callback?.Invoke(true);
            return;
        }
        var request = new HTTPRequest(new Uri(UserJigListUrlV2 + "/" + jigId), HTTPMethods.Delete,
            (req, res) => callback?.Invoke(CheckRequestValidity(req, res, !silent)));
        request.AddDefaultHeaders();
        request.SendWithLog();
    }

    public void GetTeamJigsCount(Action<int, string> callback) => GetCount(TenantJigCountTotalUrl, callback);

    public void GetTenantsStorageUsed(Action<long, string> callback)
    {
        var request = new HTTPRequest(new Uri($"{TenantsUrl}/{AccountManager.Instance.CurrentTenantId}/storage"), HTTPMethods.Get, (req, res) =>
        {
            if (CheckRequestValidity(req, res))
                callback?.Invoke((long)Boomlagoon.JSON.JSONObject.Parse(res.DataAsText).GetNumber("usedBytes"), null);
            else
                callback?.Invoke(0, res?.DataAsText ?? req.State.ToString());
        });
        request.AddDefaultHeaders();
        request.SendWithLog();
    }

    void GetCount(string url, Action<int, string> callback)
    {
        var request = new HTTPRequest(new Uri(url), HTTPMethods.Get, (req, res) =>
        {
            if (CheckRequestValidity(req, res))
                callback?.Invoke((int)Boomlagoon.JSON.JSONObject.Parse(res.DataAsText).GetObject("Data").GetNumber("Count"), null);
            else
                callback?.Invoke(0, res?.DataAsText ?? req.State.ToString());
        });
        request.AddDefaultHeaders();
        request.SendWithLog();
    }
}
