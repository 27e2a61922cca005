using System;
using System.Collections.Generic;
using System.Linq;
using Best.HTTP;
using Boomlagoon.JSON;
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.Core.Authorization.Tenant;
using QuanoRen.Core.Data;
using QuanoRen.Core.Pipeline;
using QuanoRen.Core.ServerResponse;
using QuanoRen.Core.Sharing;
using QuanoRen.Library;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.Networking;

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
    public bool DownloadMovoJig;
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

    public bool IsGLBExportEnabledForCurrentJig => !ForceObj;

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

    // Deletes the jig on the server; once it is gone JigDeleted is raised, unless the caller raises it itself (staff's delete, at once).
    public void DeleteProject(string jigId, bool silent, bool deletedRaisedByCaller, Action<bool> callback)
    {
        var request = new HTTPRequest(new Uri(UserJigListUrlV2 + "/" + jigId), HTTPMethods.Delete, (req, res) =>
        {
            bool deleted = CheckRequestValidity(req, res, !silent);
            callback?.Invoke(deleted);
            if (deleted && !deletedRaisedByCaller)
                EventManager.TriggerEvent(Events.JigDeleted, jigId);
        });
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

    #region Teams

    // The signed-in user's teams (only their names, ids and logos matter to the switcher).
    public HTTPRequest RequestTenantList(Action<List<Tenant>> callback, string userId = null)
    {
        return SendJson(TenantsUrl + (string.IsNullOrEmpty(userId) ? "" : "?userId=" + Uri.EscapeDataString(userId)), HTTPMethods.Get, null, res =>
        {
            var teams = JSONArray.Parse(res.DataAsText);
            callback?.Invoke(teams?.Where(v => v?.Obj != null).Select(v => Tenant.Deserialize(v.Obj)).ToList());
        }, () => callback?.Invoke(null));
    }

    public HTTPRequest RequestTenant(int tenantId, Action<JSONObject> callback) =>
        SendJson($"{TenantsUrl}/{tenantId}", HTTPMethods.Get, null, res => callback?.Invoke(JSONObject.Parse(res.DataAsText)), () => callback?.Invoke(null));

    public HTTPRequest RequestTenantImage(int tenantId, Action<Texture2D> callback) =>
        SendJson($"{TenantsUrl}/{tenantId}/image", HTTPMethods.Get, null, res => callback?.Invoke(ToTexture(res.Data)), () => callback?.Invoke(null));

    // The branding of the team that owns a jig, as its viewers see it.
    public HTTPRequest RequestTenantBranding(int tenantId, string jigId, Action<TenantBranding> callback) =>
        SendJson($"{TenantsUrl}/{tenantId}/branding?jigId={Uri.EscapeDataString(jigId ?? "")}", HTTPMethods.Get, null,
            res => callback?.Invoke(JsonUtility.FromJson<TenantBranding>(res.DataAsText) ?? new TenantBranding()),
            () => callback?.Invoke(new TenantBranding()));

    public HTTPRequest GetTenantUserList(Action<TenantUser[]> callback, bool storeInAccount = false)
    {
        int tenantId = AccountManager.Instance.CurrentTenantId;
        return SendJson($"{TenantsUrl}/{tenantId}/users", HTTPMethods.Get, null, res =>
        {
            var list = TenantUserListResponse.Deserialize(JSONArray.Parse(res.DataAsText));
            if (storeInAccount && tenantId == AccountManager.Instance.CurrentTenantId)
                AccountManager.Instance.UsersInCurrentTenant = list;
            callback?.Invoke(list.Items);
        }, () => callback?.Invoke(null));
    }

    // Invites someone to the team by e-mail; calls back with the server's error, or null.
    public HTTPRequest AddTenantUser(string email, Action<string> callback) =>
        SendJson($"{TenantsUrl}/{AccountManager.Instance.CurrentTenantId}/users", HTTPMethods.Post, new JSONObject { { "email", email } }.ToString(),
            res => callback?.Invoke(null),
            () => callback?.Invoke("We couldn't add " + email + " to your team. Please try again."),
            true);

    #endregion

    #region Jig lists

    // The user's own jigs and the jigs shared with them, kept in the app's list.
    public HTTPRequest DownloadProjectList(Action<List<JigMetaData>> callback) =>
        RequestJigList(UserJigListUrlV2, list =>
        {
            if (list != null)
                JigSingleton<DataManager>.Instance.AppData.JigList = list;
            callback?.Invoke(list);
        });

    public HTTPRequest RequestTenantJigs(Action<List<JigMetaData>> callback, JigGridAdapter.JigShareFilterType filter = JigGridAdapter.JigShareFilterType.All) =>
        RequestJigList($"{TenantsUrl}/{AccountManager.Instance.CurrentTenantId}/jigs", list =>
        {
            int tenantId = AccountManager.Instance.CurrentTenantId;
            callback?.Invoke(list?.Where(j => filter switch
            {
                JigGridAdapter.JigShareFilterType.SharedOnly => j.GetTenant(tenantId, JigMetaData.TenantAssociationTypes.Sharing) != null,
                JigGridAdapter.JigShareFilterType.NonShared => j.GetTenant(tenantId, JigMetaData.TenantAssociationTypes.Sharing) == null,
                JigGridAdapter.JigShareFilterType.SharedWithMe => !j.IsOwnedByUser(),
                _ => true,
            }).ToList());
        });

    public HTTPRequest RequestPublicJigs(Action<List<JigMetaData>> callback) => RequestJigList(JigAPIUrl + "/jigs/v2", callback);

    HTTPRequest RequestJigList(string url, Action<List<JigMetaData>> callback) =>
        SendJson(url, HTTPMethods.Get, null, res =>
        {
            var items = JSONArray.Parse(res.DataAsText);
            callback?.Invoke(items?.Where(v => v?.Obj != null).Select(v => JsonUtility.FromJson<JigMetaData>(v.Obj.ToString())).ToList() ?? new List<JigMetaData>());
        }, () =>
        {
            EventManager.TriggerEvent(Events.DownloadingJigListFailed);
            callback?.Invoke(null);
        });

    // A jig's thumbnail; one request per jig at a time (AbortRequest/AbortAllIconRequests cancel them).
    public HTTPRequest DownloadJigIcon(string jigId, string url, Action<Texture2D> callback) =>
        DownloadJigIcon(jigId, url, (texture, data) => callback?.Invoke(texture));

    // Shows the thumbnail in the image (when given) and, for a jig kept on the device, keeps the file too.
    public HTTPRequest DownloadJigIcon(UnityEngine.UI.RawImage target, string jigId, string url, bool showOnArrival, bool saveToDevice = false) =>
        DownloadJigIcon(jigId, url, (texture, data) =>
        {
            if (data == null)
                return;
            if (target != null && showOnArrival)
                target.texture = texture;
            if (saveToDevice)
                FileIOCore.SaveThumbnailToFile(System.IO.Path.Combine(FileIOCore.LocalJigFolder, jigId, System.IO.Path.GetFileName(new Uri(AppendAPIHostToUrl(url)).AbsolutePath)), jigId, data);
        });

    HTTPRequest DownloadJigIcon(string jigId, string url, Action<Texture2D, byte[]> callback)
    {
        if (string.IsNullOrEmpty(url))
        {
            callback?.Invoke(null, null);
            return null;
        }
        AbortRequest(jigId);
        var request = SendJson(AppendAPIHostToUrl(url), HTTPMethods.Get, null, res =>
        {
            ActiveThumbnailRequests.Remove(jigId ?? "");
            callback?.Invoke(ToTexture(res.Data), res.Data);
        }, () =>
        {
            ActiveThumbnailRequests.Remove(jigId ?? "");
            callback?.Invoke(null, null);
        });
        ActiveThumbnailRequests[jigId ?? ""] = request;
        return request;
    }

    #endregion

    #region Links, QR codes, app version

    // A short link that opens the jig in the target app; parameters travel with it.
    public HTTPRequest RequestJigLinkExt(string jigId, LinkManager.TargetApp targetApp, Dictionary<string, string> parameters, Branch.BranchCallbackWithUrl callback)
    {
        var body = new JSONObject { { "jigId", jigId }, { "targetApp", targetApp.ToString() } };
        var data = new JSONObject();
        foreach (var pair in parameters ?? new Dictionary<string, string>())
            data.Add(pair.Key, pair.Value);
        body.Add("data", data);
        return SendJson(JigAPIUrl + "/links/v1", HTTPMethods.Post, body.ToString(),
            res => callback?.Invoke(JSONObject.Parse(res.DataAsText)?.GetString("url"), null),
            () => callback?.Invoke("", "We couldn't create a link for this Jig."));
    }

    public HTTPRequest DecodeJigLink(string linkUrl, string key, Action<DecodeBranchLinkResult> callback) =>
        SendJson($"{JigAPIUrl}/links/v1?url={Uri.EscapeDataString(linkUrl ?? "")}&key={Uri.EscapeDataString(key ?? "")}", HTTPMethods.Get, null, res =>
        {
            var json = JSONObject.Parse(res.DataAsText);
            callback?.Invoke(new DecodeBranchLinkResult
            {
                JigID = json?.GetString("jigId"),
                JigName = json?.GetString("jigName"),
                Visibility = json?.GetString("visibility"),
                Url = json?.GetString("url"),
            });
        }, () => callback?.Invoke(new DecodeBranchLinkResult { Error = "This link could not be read." }));

    // A link of the old kind, read into the jig it asks to open.
    public HTTPRequest DecodePendingJigLink(string linkUrl, string key, Action<PendingJigLoad, string> callback) =>
        DecodeJigLink(linkUrl, key, result =>
        {
            if (!string.IsNullOrEmpty(result.Error))
            {
                callback?.Invoke(new PendingJigLoad("", "unlisted", "", LinkManager.SharingOrigin.None, LinkManager.Mode.invalid), result.Error);
                return;
            }
            var launch = new JSONObject { { "jig", result.JigID }, { "visibility", result.Visibility ?? "link" }, { "origin", LinkManager.SharingOrigin.Link.ToString() } };
            string error = PendingJigLoad.CreateFromJson(launch.ToString(), out PendingJigLoad pending);
            callback?.Invoke(pending, error);
        });

    public HTTPRequest GetQRCode(string jigId, bool large, bool saveToDevice, Action<bool, Texture2D> callback = null) =>
        SendJson($"{JigAPIUrl}/jigs/v2/{jigId}/qrcode{(large ? "?size=large" : "")}", HTTPMethods.Get, null, res =>
        {
            if (saveToDevice)
                FileIOCore.SaveQRCodeToFile(jigId, res.Data);
            Texture2D texture = ToTexture(res.Data);
            callback?.Invoke(texture != null, texture);
        }, () => callback?.Invoke(false, null), true);

    // Answers through Events.AppVersionCheckFinished, with the server's response or null.
    public HTTPRequest RequestIsAppVersionSupported(string application, string platform, string version) =>
        SendJson($"{JigAPIUrl}/appversions/v1/supported?application={Uri.EscapeDataString(application ?? "")}&platform={Uri.EscapeDataString(platform ?? "")}&version={Uri.EscapeDataString(version ?? "")}",
            HTTPMethods.Get, null,
            res => EventManager.TriggerEvent(Events.AppVersionCheckFinished, this, AppVersionCheckManager.MakeAppVersionSupportedResponseFromJson(res.DataAsText)),
            () => EventManager.TriggerEvent(Events.AppVersionCheckFinished, this, null));

    #endregion

    #region Jig files

    // Downloads a jig's data (its Movo-optimised version when asked), keeps it on the device when jigs are saved
    // there, reads it into the DataManager and loads its models, textures and assets; with DownloadOnly set the
    // files are only fetched and the jig that was open before stays the DataManager's.
    public HTTPRequest LoadJig(string jigId, Action<bool> onLoaded = null, bool showLoadingIndicator = true, int retryAttempts = 0, bool downloadMovoJig = false)
    {
        if (showLoadingIndicator)
            LoadingIndicatorCanvasController.StartLoadingIndicator("LoadJigIndicator", GameManager.Instance.LoadingStage1String);
        if (SaveJigsToDevice)
            FileIOCore.SavingJigToDeviceFailed = false;

        var request = new HTTPRequest(new Uri(downloadMovoJig ? GetMovoJigUrl(jigId) : GetJigV4Url(jigId)), HTTPMethods.Get, (req, res) =>
        {
            if (CheckRequestValidity(req, res))
            {
                if (SaveJigsToDevice)
                    FileIOCore.SaveJigDataToFile(jigId, null, res.Data);
                StartCoroutine(LoadDownloadedJig(res.DataAsText, onLoaded));
                return;
            }
            if (req.State == HTTPRequestStates.Aborted || req.TryResend(res))
                return;
            if (showLoadingIndicator)
                LoadingIndicatorCanvasController.StopLoadingIndicator("LoadJigIndicator");
            if (SaveJigsToDevice)
                ReportSavingJigToDeviceFailed();
            EventManager.TriggerEvent(Events.DownloadingJigFailed, this, jigId);
            onLoaded?.Invoke(false);
        });
        request.AddDefaultHeaders(true);
        request.AddHeader("Accept-Encoding", "gzip");
        request.SetTimeout(40);
        request.SetRetryAttempts(retryAttempts);
        request.SendWithLog();
        return request;
    }

    System.Collections.IEnumerator LoadDownloadedJig(string jigJson, Action<bool> onLoaded)
    {
        bool downloadOnly = DownloadOnly;
        JigData openJig = DataManager.Instance.JigData;
        yield return StartCoroutine(FileIOWorkshop.LoadJigData(jigJson, null, JigOrigin.Server));
        JigData downloaded = DataManager.Instance.JigData;
        yield return StartCoroutine(FileIOCore.LoadSerializedJigData(downloadOnly));
        if (downloadOnly && DataManager.Instance.JigData == downloaded)
            DataManager.Instance.JigData = openJig;
        onLoaded?.Invoke(true);
    }

    // A model's file: its bytes go to the jig's model at that index (imported at once when asked, else left for
    // the loader waiting on them); kept on the device when jigs are saved there, or only kept when asked. A
    // collision mesh (.col) is only kept. onDone is called when the download has ended, whatever its outcome.
    public HTTPRequest DownloadModel(string url, int modelIndex, bool importModel = false, LibraryModel libraryModel = null,
        bool saveToDeviceOnly = false, Action onDone = null, Action<bool> onImportCallback = null)
    {
        url = AppendAPIHostToUrl(url);
        List<JigModel> models = DataManager.JigModelData.Models;
        JigModel model = modelIndex >= 0 && modelIndex < models.Count ? models[modelIndex] : null;
        string jigId = DataManager.JigMetaData.Id;

        void Failed(string why)
        {
            Debug.LogError($"Couldn't download the model {url}: {why}");
            if (model != null && !saveToDeviceOnly)
                model.DoneImporting = true;
            if (SaveJigsToDevice && libraryModel == null)
                ReportSavingJigToDeviceFailed();
            if (importModel)
            {
                LoadingIndicatorCanvasController.StopLoadingIndicator("LibraryModelDownloadIndicator");
                AlertManager.ShowGenericConnectionAlert("Oops!", false);
                EventManager.TriggerEvent(Events.DownloadingModelFromStoreFailed);
                onImportCallback?.Invoke(false);
            }
            onDone?.Invoke();
        }

        HTTPRequest request = GetFile(url, 240, Failed, (req, res) =>
        {
            string fileName = System.IO.Path.GetFileName(req.Uri.AbsolutePath);
            string extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            bool collisionMesh = extension == ".col";
            if (libraryModel != null)
            {
                if (SaveForRetailDemo)
                    FileIOCore.SaveModelToFile(System.IO.Path.Combine(FileIOCore.LocalLibraryModelsFolder, "items", libraryModel.Id.ToString(), fileName), res.Data);
            }
            else if (saveToDeviceOnly || SaveJigsToDevice || collisionMesh)
            {
                FileIOCore.SaveModelToFile(System.IO.Path.Combine(FileIOCore.LocalJigFolder, jigId, fileName), res.Data);
            }

            if (saveToDeviceOnly || collisionMesh)
            {
                onDone?.Invoke();
                return;
            }
            if (model == null)
            {
                Failed("its jig model is gone");
                return;
            }

            model.Format = extension == ".glb" ? ModelFileFormat.GLB : extension == ".obj" ? ModelFileFormat.Obj : ModelFileFormat.Draco;
            if (string.IsNullOrEmpty(model.Uri))
                model.Uri = url;
            model.Bytes = res.Data;
            onDone?.Invoke();
            if (importModel)
            {
                LoadingIndicatorCanvasController.StopLoadingIndicator("LibraryModelDownloadIndicator");
                StartCoroutine(GameManager.ModelLoader.ImportModel(model, false, true, libraryModel, onImportCallback));
            }
        });
        request?.AddHeader("Accept-Encoding", "gzip");
        request?.SendWithLog();
        return request;
    }

    // The jig texture's image from its address, unless it is loaded already.
    public HTTPRequest DownloadTexture(JigTexture jigTexture, Action onLoaded)
    {
        if (jigTexture.UnityTexture != null)
        {
            jigTexture.DoneLoading = true;
            onLoaded?.Invoke();
            return null;
        }
        return DownloadTexture(jigTexture.Uri, jigTexture, false, 0, error => onLoaded?.Invoke());
    }

    // An image for the jig texture: made into its Unity texture (or, when saveToDeviceOnly, only kept on the
    // device), kept in the jig's folder when jigs are saved there, or with its library entry's files for a retail
    // demo. The callback gets null, or why it failed; the texture is marked done loading either way.
    public HTTPRequest DownloadTexture(string url, JigTexture texture, bool saveToDeviceOnly = false, int libraryEntryId = 0, Action<string> callback = null)
    {
        url = AppendAPIHostToUrl(url);
        string jigId = DataManager.JigMetaData.Id;

        void Failed(string why)
        {
            Debug.LogError($"Couldn't download the texture {url}: {why}");
            if (!saveToDeviceOnly)
                texture.DoneLoading = true;
            if (SaveJigsToDevice && libraryEntryId == 0)
                ReportSavingJigToDeviceFailed();
            callback?.Invoke("The image couldn't be downloaded.");
        }

        HTTPRequest request = GetFile(url, 120, Failed, (req, res) =>
        {
            string fileName = System.IO.Path.GetFileName(req.Uri.AbsolutePath);
            if (libraryEntryId != 0)
            {
                if (SaveForRetailDemo)
                    FileIOCore.SaveTextureToFile(System.IO.Path.Combine(FileIOCore.LocalLibraryModelsFolder, "entries", libraryEntryId.ToString(), fileName), res.Data);
            }
            else if (saveToDeviceOnly || SaveJigsToDevice)
            {
                FileIOCore.SaveTextureToFile(System.IO.Path.Combine(FileIOCore.LocalJigFolder, jigId, fileName), res.Data);
            }

            if (!saveToDeviceOnly)
            {
                texture.UnityTexture = TextureLoader.MakeTexture2D(res.Data, System.IO.Path.GetExtension(fileName), texture.TextureType, texture);
                texture.DoneLoading = true;
            }
            callback?.Invoke(null);
        });
        request?.SendWithLog();
        return request;
    }

    // A GET of a file with the client's headers: `failed` with the reason when there is no address or no valid
    // answer (an abort says nothing), else `received` on the frame loop. Null when there is no address.
    HTTPRequest GetFile(string url, int timeoutSeconds, Action<string> failed, Action<HTTPRequest, HTTPResponse> received)
    {
        if (string.IsNullOrEmpty(url))
        {
            failed("it has no address");
            return null;
        }

        var request = new HTTPRequest(new Uri(url), HTTPMethods.Get, (req, res) =>
        {
            if (!CheckRequestValidity(req, res))
            {
                if (req.State != HTTPRequestStates.Aborted)
                    failed(res != null ? res.StatusCode + " " + res.Message : req.State.ToString());
                return;
            }
            received(req, res);
        });
        request.AddDefaultHeaders();
        request.DownloadSettings.OnDownloadProgress += OnDownloadProgress;
        request.SetTimeout(timeoutSeconds);
        return request;
    }

    // Keeps a video or sound file of the jig on the device, named after the asset that holds the address (as
    // FileIOCore looks them up); run as a coroutine, it ends when the file is kept or the download failed.
    public System.Collections.IEnumerator DownloadJigAsset(LangURI langUri, string jigId, ServerIOWorkshop.JigAssetTypes assetType, Action<bool> callback)
    {
        if (string.IsNullOrEmpty(langUri?.Uri))
        {
            callback?.Invoke(false);
            yield break;
        }

        JigAssets assets = DataManager.Instance.JigData.JigAssets;
        JigAsset owner = (assetType == ServerIOWorkshop.JigAssetTypes.video ? assets?.Videos : assets?.Sounds)?.FirstOrDefault(a => a.LangURIs.Contains(langUri));
        bool finished = false;
        bool success = false;
        var request = new HTTPRequest(new Uri(AppendAPIHostToUrl(langUri.Uri)), HTTPMethods.Get, (req, res) =>
        {
            finished = true;
            if (!CheckRequestValidity(req, res))
                return;
            string extension = System.IO.Path.GetExtension(req.Uri.AbsolutePath);
            string name = owner?.UID ?? (string.IsNullOrEmpty(langUri.AssetFileID) ? System.IO.Path.GetFileNameWithoutExtension(req.Uri.AbsolutePath) : langUri.AssetFileID);
            FileIOCore.SaveJigAssetToFile(jigId, assetType, name + extension, res.Data);
            success = true;
        });
        request.AddDefaultHeaders();
        request.DownloadSettings.OnDownloadProgress += OnDownloadProgress;
        request.SetTimeout(600);
        request.SendWithLog();

        yield return new WaitUntil(() => finished || request.State == HTTPRequestStates.Aborted);
        if (!success && SaveJigsToDevice)
            ReportSavingJigToDeviceFailed();
        callback?.Invoke(success);
    }

    // A sound's clip from the server, or from a file on the device; the callback gets null when it couldn't be read.
    public UnityWebRequest DownloadSound(string url, Action<AudioClip> callback)
    {
        if (string.IsNullOrEmpty(url))
        {
            callback?.Invoke(null);
            return null;
        }
        string address = System.IO.Path.IsPathRooted(url) && System.IO.File.Exists(url) ? new Uri(url).AbsoluteUri : AppendAPIHostToUrl(url);
        AudioType audioType = System.IO.Path.GetExtension(new Uri(address).AbsolutePath).ToLowerInvariant() switch
        {
            ".mp3" => AudioType.MPEG,
            ".wav" => AudioType.WAV,
            ".ogg" => AudioType.OGGVORBIS,
            ".aif" or ".aiff" => AudioType.AIFF,
            _ => AudioType.UNKNOWN,
        };
        var request = UnityWebRequestMultimedia.GetAudioClip(address, audioType);
        void Finished()
        {
            if (request.result == UnityWebRequest.Result.Success)
            {
                callback?.Invoke(DownloadHandlerAudioClip.GetContent(request));
            }
            else
            {
                Debug.LogWarning($"Couldn't download the sound {address}: {request.error}");
                callback?.Invoke(null);
            }
            request.Dispose();
        }
        UnityWebRequestAsyncOperation sending = request.SendWebRequest();
        if (sending.isDone)
            Finished();
        else
            sending.completed += operation => Finished();
        return request;
    }

    // Saving a jig to the device failed: the switch that offered it goes back off (HeroPanelController listens).
    void ReportSavingJigToDeviceFailed()
    {
        if (FileIOCore.SavingJigToDeviceFailed)
            return;
        FileIOCore.SavingJigToDeviceFailed = true;
        EventManager.TriggerEvent(Events.SavingJigToDeviceFailed, this, null);
    }

    #endregion

    // A page of library entries, in the shape the model store reads ({"Models": [...]}), or null on failure.
    protected void OnDownloadLibraryPaginatedFinished(HTTPRequest request, HTTPResponse response, Action<JSONObject> callback)
    {
        if (CheckRequestValidity(request, response))
        {
            callback?.Invoke(new JSONObject { { "Models", JSONArray.Parse(response.DataAsText) ?? new JSONArray() } });
        }
        else if (request.State != HTTPRequestStates.Aborted)
        {
            callback?.Invoke(null);
            EventManager.TriggerEvent(Events.DownloadingLibraryFailed);
        }
    }

    static Texture2D ToTexture(byte[] data)
    {
        if (data == null || data.Length == 0)
            return null;
        var texture = new Texture2D(2, 2);
        return texture.LoadImage(data) ? texture : null;
    }

    // Sends a request with the default headers; onSuccess gets a successful response, onFailure anything else.
    HTTPRequest SendJson(string url, HTTPMethods method, string body, Action<HTTPResponse> onSuccess, Action onFailure, bool addPasswordToken = false)
    {
        var request = new HTTPRequest(new Uri(url), method, (req, res) =>
        {
            if (CheckRequestValidity(req, res))
                onSuccess?.Invoke(res);
            else if (req.State != HTTPRequestStates.Aborted)
                onFailure?.Invoke();
        });
        request.AddDefaultHeaders(addPasswordToken);
        if (body != null)
        {
            request.AddHeader("Content-Type", "application/json");
            request.AddRawData(body);
        }
        request.SendWithLog();
        return request;
    }
}
