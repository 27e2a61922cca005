/*
 * Implements the workshop's HTTP calls: most public methods build a URL from the base URL
 * properties, send an HTTPRequest with default headers and a timeout, and hand the response to a
 * private handler that parses JSON and reports through a callback, alert, event or loading
 * indicator. Saving a jig first asks for a multi-user editing lock through RequestMUELock, and
 * only a granted lock leads to the serialized jig being sent with PUT or POST; a returned id then
 * rewrites asset URLs. Model, texture, video, sound and Movo uploads return a queue id, which
 * GetQueuedItem polls at most about once a second until the pipeline reports done, failed or
 * aborted. That polling shares QueuedItemRequests timing and the _cancelledPipelineQueues list
 * with cancellation. Jig state is read and written through DataManager, so most handlers act on
 * whichever jig is loaded when the response arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Best.HTTP;
using Boomlagoon.JSON;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.AR;
using QuanoRen.Core;
using QuanoRen.Core.Authorization.Permission;
using QuanoRen.Core.Authorization.Tenant;
using QuanoRen.Core.Config;
using QuanoRen.Core.Data;
using QuanoRen.Core.FileImport;
using QuanoRen.Core.Helpers;
using QuanoRen.Core.Invites;
using QuanoRen.Core.Pipeline;
using QuanoRen.Core.ServerRequest;
using QuanoRen.Core.ServerResponse;
using QuanoRen.Library;
using QuanoRen.Offline;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using Newtonsoft.Json;
using Sentry;
using UnityEngine;
using Debug = UnityEngine.Debug;
using File = QuanoRen.Offline.File;

public class ServerIOWorkshop : ServerIOCore
{
	[Header("Workshop Settings")]
	public bool UpdateFormatVersionOnSave;
	public bool AllowViewingWithoutAccount;
	/// <summary>
	/// When true, texture and model uploads append force=true to their query, and jig asset uploads
	/// send force=true instead of force=false; when false, texture and model URLs carry no force
	/// parameter at all.
	/// </summary>
	public bool IgnorePipelineMd5;
	public bool AutoSave;

	/// <summary>
	/// Default timeout in seconds for most requests in this class; the new-jig upload subtracts 10
	/// from it and so waits 30 seconds, while saves, downloads and processing uploads set their own
	/// longer values.
	/// </summary>
	private const int DEFAULT_MUE_TIMEOUT_SECONDS = 40;
	/// <summary>
	/// Default retry count for lock requests, meta file downloads and narration requests;
	/// ReleaseMUELockOnQuit overrides it with the quit constants.
	/// </summary>
	private const int DEFAULT_MUE_RETRY_ATTEMPTS = 3;

	// Used for when the app is quitting.
	// The timeout is intentionally shorter to avoid the
	// app hanging around after the quit request.
	private const int QUIT_RELEASE_LOCK_TIMEOUT_SECONDS = 5;
	private const int QUIT_RELEASE_LOCK_RETRY_ATTEMPTS = 1;
	/// <summary>
	/// Member names are sent verbatim: UploadJigAsset uses ToString() as the multipart field name,
	/// and MakeJigAssetUploadUploadUrl adds an s, so video becomes videos in the path; renaming a
	/// member changes the request.
	/// </summary>
	public enum JigAssetTypes
	{
		video,
		sound,
		jigModelTexture,
	}

	/// <summary>
	/// Receives one PipelineResult per upload, when polling reaches a final state, when the queue
	/// is cancelled, or when the queue request fails.
	/// </summary>
	public delegate void UploadJigAssetResultCallback(PipelineResult result);

	public bool UploadModelsForProcessing = true;
	public bool UploadTexturesForProcessing = true;
	public bool UseDracoForStore = true;

	/// <summary>
	/// Set to true once SaveJig gets the lock and reset at the end of OnRequestSaveJigFinished on
	/// success and on failure; a resent save returns before that reset, so the flag stays true
	/// until the resent request completes.
	/// </summary>
	[NonSerialized]
	public bool IsSaving;
	/// <summary>
	/// Queue ids the user cancelled. The delayed poll in OnRequestGetQueuedItemFinished checks this
	/// list before polling again, and OnRequestCancelModelProcessingFinished removes the id once
	/// the DELETE response arrives.
	/// </summary>
	private List<string> _cancelledPipelineQueues = new List<string>();

	#region URL Helpers

	/// <summary>
	/// Polling endpoint for pipeline queue items; MakeQueueUrl appends the queue id as the last
	/// path segment.
	/// </summary>
	private string QueueUrl => (JigAPIUrl + "/me/jigs/offline");
	/// <summary>
	/// Base URL for cancelling a pipeline queue; CancelPipelineProcessing sends DELETE to this URL
	/// plus /{queueId}.
	/// </summary>
	private string PipelineUrl => (JigAPIUrl + "/pipeline/v1");
	private string LibraryUrl => (JigAPIUrl + "/library");

	/// <summary>
	/// Example: tenant 12 gives {TenantsUrl}/12/library/v2, which GetLibraryPaginatedUrl then
	/// extends with its query string and DownloadModelCategoryList with /categories.
	/// </summary>
	protected string GetTenantLibraryV2Url(int tenantID)
	{
		return string.Format("{0}/{1}/library/v2", TenantsUrl, tenantID);
	}

	private string ModelThumbnailUrl => (JigAPIUrl + "/images/models");

	/// <summary>
	/// The v1 tenant library collection: UploadModelToLibrary POSTs new entries here and PUTs
	/// updates to the entry form built by GetTenantLibraryEntryUrl.
	/// </summary>
	private string GetTenantLibraryUrl(int tenantId) => $"{JigAPIUrl}/tenants/v1/{tenantId}/library/v1";

	private string GetTenantLibraryEntryUrl(int tenantId, int libraryEntry) =>
		$"{JigAPIUrl}/tenants/v1/{tenantId}/library/v1/{libraryEntry}";

	private string GetUserSubscriptionStateUrl(string appUserId) =>
		JigAPIUrl + "/billing/revcat/v1/verify-subscriber/" + appUserId;

	private string MakeSubscriberUrl()
	{
		return JigAPIUrl + "/billing/revcat/v1/create-subscriber-tenant";
	}

	private string MakeUpdateJigMetaDataUrl(string jigId)
	{
		return (JigAPIUrl + "/me/jigs/v2/" + jigId + "/metadata/v1");
	}

	/// <summary>
	/// The query always carries regenPassword as lowercase true or false plus the metadata version,
	/// e.g. jig abc, link, version 7 gives
	/// {UserJigListUrlV2}/abc/visibility/link?regenPassword=false&amp;version=7.
	/// </summary>
	private string MakeUpdateVisibilityUrl(string jigId, string visibility, int jigMetaDataVersion, bool regenPassword = false)
	{
		return UserJigListUrlV2 + "/" + jigId + "/visibility/" + visibility + "?regenPassword=" + regenPassword.ToString().ToLower() + String.Format("&version={0}", jigMetaDataVersion);
	}

	/// <summary>
	/// Updates are built on the v1 jig list base with a v2 jig segment and a permissions/v1 suffix,
	/// while deletes go through the v2 base with a singular permission segment, so the two URLs
	/// differ in more than the verb.
	/// </summary>
	private string MakeUpdatePermissionUrl(string jigId, string permissionId)
	{
		return UserJigListUrlV1 + "/v2/" + jigId + "/permissions/v1/" + permissionId;
	}

	private string MakeDeletePermissionUrl(string jigId, string permissionId)
	{
		return UserJigListUrlV2 + "/" + jigId + "/permission/" + permissionId;
	}

	private string MakeBulkJigInviteUrl()
	{
		return JigAPIUrl + "/invites/v1/bulk/v1";
	}

	/// <summary>
	/// Email and tenant id are read from AccountManager at call time. Only the two return URLs pass
	/// through EscapeUriString; email, pricingSet, tier and interval are concatenated into the
	/// query as given.
	/// </summary>
	private string MakeNewStripeCheckoutUrl(string pricingSet, string tier, string interval)
	{
		var email = AccountManager.Instance.Email;
		var tenantId = AccountManager.Instance.CurrentTenantId;
		var encodedSuccessUrl = System.Uri.EscapeUriString(JigAccountUrl + "/checkout-result?result=success");
		var encodedCancelUrl = System.Uri.EscapeUriString(JigAccountUrl + "/checkout-result?result=cancel");
		return JigAPIUrl + $"/billing/stripe/create-checkout-session?email={email}&tenantId={tenantId}"
										+ "&successUrl=" + encodedSuccessUrl + "&cancelUrl=" + encodedCancelUrl + "&pricingSet=" + pricingSet
										+ "&tier=" + tier + "&interval=" + interval;
	}

	private string MakeJigMetaDataUrl(string jigId)
	{
		return (JigAPIUrl + "/jigs/v2/" + jigId + "/metadata/v1");
	}

	private string MakeJigMetaDataPartialUrl(string jigId)
	{
		return (JigAPIUrl + "/jigs/v2/" + jigId + "/metadatapartial/v1");
	}

	/// <summary>
	/// A null name becomes an empty string, and EscapeDataString percent-encodes the rest, so a
	/// name like My Jig is sent as My%20Jig in the name parameter.
	/// </summary>
	private string MakeCopyJigUrl(string jigId, string jigCopyName)
	{
		var name = Uri.EscapeDataString(jigCopyName ?? string.Empty);
		return JigAPIUrl + "/me/jigs/v2/" + jigId + "?action=copy&name=" + name;
	}

	/// <summary>
	/// The four lock-related builders share the /me/jigs/v2/{id} path and differ only in the action
	/// query: notify-awaiting-lock with medium=email, lock, release-lock and refresh-lock-expiry.
	/// </summary>
	private string MakeNotifyLockUrl(string jigId)
	{
		return JigAPIUrl + "/me/jigs/v2/" + jigId + "?action=notify-awaiting-lock&medium=email";
	}

	private string MakeRequestLockUrl(string jigId)
	{
		return (JigAPIUrl + "/me/jigs/v2/" + jigId + "?action=lock");
	}

	private string MakeReleaseLockUrl(string jigId)
	{
		return (JigAPIUrl + "/me/jigs/v2/" + jigId + "?action=release-lock");
	}

	private string MakeRefreshLockUrl(string jigId)
	{
		return (JigAPIUrl + "/me/jigs/v2/" + jigId + "?action=refresh-lock-expiry");
	}

	#endregion

	#region Profile

	/// <summary>
	/// Uses three retry attempts and a 30 second timeout with caching disabled; forUpsert is passed
	/// to the handler, where it limits when AccountManager's profile attributes are rebuilt from
	/// the response.
	/// </summary>
	public void GetUserProfile(bool forUpsert, Action<JSONObject, string> callback)
	{
		var request =  new HTTPRequest(new Uri(UserProfileUrl), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse res) { OnGetUserProfileFinished(req, res, forUpsert, callback); });
		request.AddDefaultHeaders();
		request.DownloadSettings.DisableCache = true;
		request.SetRetryAttempts(3);
		request.SetTimeout(30);
		request.SendWithLog();
	}

	/// <summary>
	/// The callback gets the parsed profile and an empty message on success. After a failed request
	/// it is skipped if TryResend resends, so it runs once from the final attempt; otherwise it
	/// gets null and a user-facing message.
	/// </summary>
	private void OnGetUserProfileFinished(HTTPRequest request, HTTPResponse response, bool forUpsert, Action<JSONObject, string> callback)
	{
		string message = string.Empty;

		JSONObject profile = null;

		if (CheckRequestValidity(request, response))
		{
			// The parse result is handed to InitUserProfileAttributesFromProfile before the null
			// check below, so a body that fails to parse reaches that method as null before the
			// error message is chosen.
			profile = JSONObject.Parse(response.DataAsText);

            // A normal fetch always rebuilds the profile attributes; a fetch for an upsert only
            // does so when none exist yet, so existing attributes are kept during upserts.
            if (!forUpsert || AccountManager.Instance.UserProfileAttributes == null)
            {
                AccountManager.Instance.InitUserProfileAttributesFromProfile(profile);
            }

			if (profile == null)
			{
				message = "Something went wrong while retrieving your profile. Please try again.";
			}
		}
		else
		{
			// Returning here leaves the callback for the resent request's completion, so callers
			// see a single result rather than one per attempt.
			if (request.TryResend(response)) {
				Debug.Log("Get user profile request failed. Retrying...");
				return;
			}
			message = "Something went wrong while retrieving your profile. Please try again.";
		}

		callback?.Invoke(profile, message);
	}

	/// <summary>
	/// Sends the whole profile object as the PUT body; the callback receives an empty string on
	/// success or a message once retries are exhausted.
	/// </summary>
	public void SetUserProfile(JSONObject profile, Action<string> callback)
	{
		var request = new HTTPRequest(new Uri(UserProfileUrl), HTTPMethods.Put, delegate (HTTPRequest req, HTTPResponse res) { OnSetUserProfileFinished(req, res, callback); });
		request.AddDefaultHeaders();
		request.AddRawData(profile.ToString());

		request.DownloadSettings.DisableCache = true;
		request.SetRetryAttempts(3);
		request.SetTimeout(30);
		request.SendWithLog();
	}

	private void OnSetUserProfileFinished(HTTPRequest request, HTTPResponse response, Action<string> callback)
	{
		string message = string.Empty;

		if (!CheckRequestValidity(request, response))
		{
			if (request.TryResend(response)) {
				Debug.Log("Set user profile request failed. Retrying...");
				return;
			}
			message = "Your profile couldn't be updated, please try again.";
		}

		callback?.Invoke(message);
	}
	#endregion

	#region Billing

	/// <summary>
	/// No retry is configured here, unlike the profile calls; the handler passes billingStatus as
	/// the first callback argument.
	/// </summary>
	public void GetUserSubscriptionState(string appUserId, ServerResponseCallback callback)
	{
		HTTPRequest request = new HTTPRequest(new Uri(GetUserSubscriptionStateUrl(appUserId)), HTTPMethods.Get, delegate (HTTPRequest req, HTTPResponse res) {
			OnGetUserSubscriptionStateFinished(req, res, callback);
		});
		request.AddDefaultHeaders();
		request.DownloadSettings.DisableCache = true;
		request.SetTimeout(30);
		request.SendWithLog();
	}

	/// <summary>
	/// The third callback argument is always -1. Success is an empty error string with a non-empty
	/// billingStatus; a valid response missing that field yields an empty state plus an error, and
	/// a failed request yields a multi-line error with code, message, body and request state.
	/// </summary>
	private void OnGetUserSubscriptionStateFinished(HTTPRequest request, HTTPResponse response, ServerResponseCallback callback)
	{
		string userSubscriptionState = string.Empty;
		string error = string.Empty;

		if (CheckRequestValidity(request, response))
		{
			userSubscriptionState = JSONObject.Parse(response.DataAsText).GetString("billingStatus");

			if (userSubscriptionState.IsNullOrEmpty())
			{
				error = "Failed to get subscription status for unknown reason";
			}
		}
		else
		{
			error = "Error code " + response?.StatusCode + ": " + response?.Message + "\nMessage: " + response?.DataAsText + "\nState: " + request.State + "\n";
		}

		if (callback != null)
		{
			callback.Invoke(userSubscriptionState, error, -1);
		}
	}

	public void CreateSubscriber(string appUserId, string tenantName, ServerResponseCallback callback)
    {
		HTTPRequest request = new HTTPRequest(new Uri(MakeSubscriberUrl()), HTTPMethods.Post, delegate (HTTPRequest req, HTTPResponse res) {
			OnCreateSubscriberFinished(req, res, callback);
		});

		// The JSON body is built by string concatenation with a fixed ColorHex1 value and is
		// attached only when logged in; otherwise the POST goes out with no body.
		if (Security.IsLoggedIn())
		{
			var color = "3B3B3B";
			var bodyStr = "{" +
						  "\"appUserId\":\"" + appUserId + "\"," +
						  "\"tenant\":{\"Name\":\"" + tenantName + "\",\"ColorHex1\":\"" + color + "\"}" +
						  "}";

			request.AddRawData(bodyStr);
		}

		request.AddDefaultHeaders();
		request.DownloadSettings.DisableCache = true;
		request.SetTimeout(30);
		request.SendWithLog();
	}

	/// <summary>
	/// Same reporting shape as the subscription-state handler, but the state comes from the status
	/// field of the response.
	/// </summary>
	private void OnCreateSubscriberFinished(HTTPRequest request, HTTPResponse response, ServerResponseCallback callback)
	{
		string userSubscriptionState = string.Empty;
		string error = string.Empty;

		if (CheckRequestValidity(request, response))
		{
			userSubscriptionState = JSONObject.Parse(response.DataAsText).GetString("status");

			if (userSubscriptionState.IsNullOrEmpty())
			{
				error = "Failed to get subscription status for unknown reason";
			}
		}
		else
		{
			error = "Error code " + response?.StatusCode + ": " + response?.Message + "\nMessage: " + response?.DataAsText + "\nState: " + request.State + "\n";
		}

		if (callback != null)
		{
			callback.Invoke(userSubscriptionState, error, -1);
		}
    }

	#endregion

	/// <summary>
	/// Returns the request so the caller can abort it. The body is JsonUtility's serialization of
	/// the whole JigMetaData and is attached only when logged in.
	/// </summary>
	public HTTPRequest SaveJigMetaData(JigMetaData jigMetaData, ServerResponseCallback callback)
	{
		var req = new HTTPRequest(new Uri(MakeUpdateJigMetaDataUrl(jigMetaData.Id)), HTTPMethods.Put,
					delegate(HTTPRequest request, HTTPResponse response)
					{
						OnRequestSaveJigMetaDataFinished(request, response, callback, jigMetaData);
					});

		if (Security.IsLoggedIn())
		{
			req.AddRawData(JsonUtility.ToJson(jigMetaData));
		}

		req.AddDefaultHeaders();
		req.DownloadSettings.DisableCache = true;
		req.SetTimeout(30);
		req.SendWithLog();
		return req;
	}

	/// <summary>
	/// On success the response's Version and DateUpdated are written back into the same jigMetaData
	/// object, so the next save sends the version the server now holds. A 401 gets a permission or
	/// session message, anything else a generic one; the raw body and status code, or -1 without a
	/// response, reach the callback in every case.
	/// </summary>
	private void OnRequestSaveJigMetaDataFinished(HTTPRequest request, HTTPResponse response, ServerResponseCallback callback, JigMetaData jigMetaData)
	{
		string error = string.Empty;
		if (!CheckRequestValidity(request, response))
		{
			if (response != null && response.StatusCode == 401)
			{
				error = "You don't have permission to make changes to this Jig, or your session has expired. Try logging out and in again, or contact the owner of this Jig to request permission.\n";
			}
			else
			{
				error = "We couldn't update your Jig's settings. Please try again.\n";
			}
		}
		else
		{
			JSONObject json = JSONObject.Parse(response.DataAsText);

			// GetNumber yields a double and the cast truncates toward zero, e.g. 7.0 becomes 7.
			double versionDoubleValue = json.GetNumber("Version"); //gets a double value.
			jigMetaData.Version = (int) versionDoubleValue;

			// If its null, keep what was already set
			string dateUpdated = json.GetString("DateUpdated");
			if (dateUpdated != null)
			{
				jigMetaData.DateUpdated = dateUpdated;
			}
		}

		if (callback != null) { callback(response?.DataAsText, error, response?.StatusCode ?? -1); }
	}

    /// <summary>
    /// Returns the request for aborting; the jig metadata version travels in the query so the
    /// server sees which version the change is based on.
    /// </summary>
    public HTTPRequest UpdateJigVisibility(string jigId, string visibility, System.Action<string, UpdateJigVisibilityResponse, int> callback, int jigMetaDataVersion, bool regenPassword = false)
	{
		// Make a call to an endpoint
		var req = new HTTPRequest(new Uri(MakeUpdateVisibilityUrl(jigId, visibility, jigMetaDataVersion, regenPassword)), HTTPMethods.Put,
			delegate (HTTPRequest request, HTTPResponse response)
			{
				OnRequestUpdateJigVisibilityFinished(request, response, callback);
			});
		req.AddDefaultHeaders();
		req.DownloadSettings.DisableCache = true;
		req.SetTimeout(30);
		req.SendWithLog();
		return req;
	}

	private void OnRequestUpdateJigVisibilityFinished(HTTPRequest request, HTTPResponse response, Action<string, UpdateJigVisibilityResponse, int> callback)
	{
		string error = string.Empty;
		if (!CheckRequestValidity(request, response))
		{
			if (response != null && response.StatusCode == 401)
			{
				error = "You don't have permission to make changes to this Jig, or your session has expired. Try logging out and in again, or contact the owner of this Jig to request permission.\n";
			}
			else if (response != null && response.StatusCode == 422) // This is a bad way to use 422 but it is the standard for conflict so splitting the hair here
			{
				error = "Conflict occurred.";
			}
			else
			{
				error = "We couldn't update your Jig's visibility. Please try again.\n";
			}
		}
		// The body is parsed whenever a response exists, so on an error status the callback can
		// still receive an object filled from the error body alongside the error text; without a
		// response it gets null.
		var updateJigVisibilityResponse = response != null ? JsonUtility.FromJson<UpdateJigVisibilityResponse>(response.DataAsText) : default;

		if (callback != null) { callback(error, updateJigVisibilityResponse, response?.StatusCode ?? -1); }
	}

    /// <summary>
    /// Fetches the viewer's params-config.json without the default headers and deserializes it with
    /// DataContractJsonSerializer from a UTF-8 memory stream; the callback gets null on failure.
    /// </summary>
    public HTTPRequest GetJigEmbedTemplate(Action<EmbedTemplate.Response> callback = null)
    {
		var request = new HTTPRequest(new Uri(JigViewerUrl + "/params-config.json"), HTTPMethods.Get,
			delegate(HTTPRequest httpRequest, HTTPResponse httpResponse)
			{
				if (CheckRequestValidity(httpRequest, httpResponse))
				{
					var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(EmbedTemplate.Response));
					var memStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(httpResponse.DataAsText));
					var obj = (EmbedTemplate.Response) ser.ReadObject(memStream);
					callback?.Invoke(obj);
				}
				else
				{
					callback?.Invoke(null);
				}
			});
		request.AddHeader("Accept-Encoding", "gzip");
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		request.SendWithLog();
		return request;
	}
	
    /// <summary>
    /// An aborted request invokes nothing, so a caller that aborts the returned request receives no
    /// callback; any other failure passes null.
    /// </summary>
    public HTTPRequest GetJigData(string jigId, Action<JigData> callback = null)
    {
	    var request = new HTTPRequest(new Uri(GetJigV4Url(jigId)), HTTPMethods.Get,
		    delegate(HTTPRequest httpRequest, HTTPResponse httpResponse)
		    {
			    if (CheckRequestValidity(httpRequest, httpResponse))
			    {
				    callback?.Invoke(JsonUtility.FromJson<JigData>(httpResponse.DataAsText));
			    }
			    else
			    {
				    if (httpRequest.State != HTTPRequestStates.Aborted)
				    {
					    callback?.Invoke(null);
				    }
			    }
		    });
	    request.AddDefaultHeaders();
	    request.AddHeader("Accept-Encoding", "gzip");
	    request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
	    request.SendWithLog();
	    return request;
    }
    /// <summary>
    /// Unless silent is true, a loading indicator named LoadJigIndicator shows customLoadingMessage
    /// or the stage-one text until the response arrives, and it is stopped before the callback runs
    /// so the callback may start its own indicator.
    /// </summary>
    public HTTPRequest GetJigMetaData(string jigId, Action<JigMetaData> callback = null, bool silent = false, string customLoadingMessage = null)
    {
	    var url = MakeJigMetaDataUrl(jigId);

	    if (!silent)
	    {
		    LoadingIndicatorCanvasController.StartLoadingIndicator("LoadJigIndicator", customLoadingMessage ?? GameManager.Instance.LoadingStage1String);
	    }
	    
	    var request = new HTTPRequest(new Uri(url), HTTPMethods.Get,
		    delegate(HTTPRequest httpRequest, HTTPResponse httpResponse)
		    {
			    if (!silent)
			    {
				    LoadingIndicatorCanvasController.StopLoadingIndicator("LoadJigIndicator");
			    }

				if (CheckRequestValidity(httpRequest, httpResponse))
				{
					var jigMetaData = JigUtilities.TryFromJson<JigMetaData>(httpResponse.DataAsText);
					callback?.Invoke(jigMetaData);
				}
				else
				{
					callback?.Invoke(null);
				}
			});
	    request.AddDefaultHeaders(true);
	    request.AddHeader("Accept-Encoding", "gzip");
	    request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
	    request.SendWithLog();
	    return request;
    }

    /// <summary>
    /// Unlike GetJigMetaData, the indicator is always shown and no default headers are added, so
    /// this call goes out without them.
    /// </summary>
    public HTTPRequest GetJigMetaDataPartial(string jigId, Action<JigMetaData> callback = null)
    {
	    var url = MakeJigMetaDataPartialUrl(jigId);
	    
	    LoadingIndicatorCanvasController.StartLoadingIndicator("LoadJigIndicator", GameManager.Instance.LoadingStage1String);
	    
	    var request = new HTTPRequest(new Uri(url), HTTPMethods.Get,
		    delegate(HTTPRequest httpRequest, HTTPResponse httpResponse)
		    {
			    LoadingIndicatorCanvasController.StopLoadingIndicator("LoadJigIndicator");
			    
			    if (CheckRequestValidity(httpRequest, httpResponse))
			    {
				    var jigMetaData = JigUtilities.TryFromJson<JigMetaData>(httpResponse.DataAsText);
				    callback?.Invoke(jigMetaData);
			    }
			    else
			    {
				    callback?.Invoke(null);
			    }
		    });
	    request.AddHeader("Accept-Encoding", "gzip");
	    request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
	    request.SendWithLog();
	    return request;
    }

    /// <summary>
    /// Posts the token request JSON without default headers; the callback receives the parsed
    /// GenerateTokenResponse on success or default on failure.
    /// </summary>
    public HTTPRequest PostPasswordToken(GenerateTokenRequest tokenRequest, Action<GenerateTokenResponse> callback)
    {
	    var uri = PostPasswordTokenUrl;
	    var data = JsonUtility.ToJson(tokenRequest);

	    var request = new HTTPRequest(new Uri(uri), HTTPMethods.Post, delegate(HTTPRequest httpRequest, HTTPResponse httpResponse) {
		    if (CheckRequestValidity(httpRequest, httpResponse))
		    {
			    JsonUtility.FromJson<GenerateTokenResponse>(httpResponse.DataAsText);
			    callback?.Invoke(JsonUtility.FromJson<GenerateTokenResponse>(httpResponse.DataAsText));
		    }
		    else
		    {
			    callback?.Invoke(default);
		    }
	    });

	    request.AddRawData(data);
	    request.AddHeader("Accept-Encoding", "gzip");
	    request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
	    request.SendWithLog();
	    return request;
    }

    #region Multi-user jig editing

	/// <summary>
	/// The body is wrapped as an object with an Items field so it can be parsed into
	/// JigPermissionArray; the callback gets the array or null.
	/// </summary>
	public HTTPRequest GetJigSharingPermissions(string jigId, Action<JigPermission[]> callback = null)
	{
		var req = new HTTPRequest(new Uri(UserJigListUrlV2 + "/" + jigId + "/permission"), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response) {
			
			if (CheckRequestValidity(request, response)) {

				var rtrn = JigUtilities.TryFromJson<JigPermissionArray>("{\n\"Items\": " + response.DataAsText + "\n}");
				
				if (rtrn?.Items != null)
				{
					// Entries with that one hardcoded AudName are counted, reported once per
					// response to Sentry as a warning tagged with the jig id under a fixed
					// fingerprint, and then removed from the array handed to the callback.
					int sauronCount = rtrn.Items.Count(p => p.AudName == "monitor@company.example");
	
					if (sauronCount > 0)
					{
						SentrySdk.CaptureMessage("Sauron user found in jig permissions list", scope =>
						{
							scope.Level = SentryLevel.Warning;
							scope.SetTag("sauron_jig_id", jigId);
							scope.SetExtra("sauron_count", sauronCount);
							scope.SetFingerprint(new[] { "sauron-in-permissions-list" });
						});
					}
	
					rtrn.Items = rtrn.Items.Where(p => p.AudName != "monitor@company.example").ToArray();
				}

				// Null when parsing fails or the parsed wrapper has no Items; otherwise the
				// filtered array, which can be empty.
				callback?.Invoke(rtrn?.Items);
			} else {
				callback?.Invoke(null);
				Debug.LogWarning("Failed to retrieve jig sharing permissions.");
			}
		});
		req.AddDefaultHeaders();
		req.AddHeader("Accept-Encoding", "gzip");
		req.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		req.SendWithLog();
		return req;
	}

	/// <summary>
	/// PUTs the whole permission object to the URL built from its ID; an empty string in the
	/// callback means success, any other value is the user-facing message.
	/// </summary>
	public void UpdateJigPermission(string jigId, JigPermission permission, Action<string> callback)
	{
		var permId = permission.ID.ToString();

		var uri = MakeUpdatePermissionUrl(jigId, permId);
		var data = JsonUtility.ToJson(permission);

		var req = new HTTPRequest(new Uri(uri), HTTPMethods.Put, delegate (HTTPRequest request, HTTPResponse response) {
			if (CheckRequestValidity(request, response)) {
				callback?.Invoke(String.Empty);
			} else {
				var rtrn = "We couldn't update your Jig's permission. Please try again.";
				callback?.Invoke(rtrn);
			}
		});
		req.AddDefaultHeaders();
		req.AddRawData(data);
		req.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		req.DownloadSettings.DisableCache = true;
		req.SendWithLog();
	}

	/// <summary>
	/// Deletes by numeric permission id through the v2 permission URL; success is reported as an
	/// empty string, failure as a message.
	/// </summary>
	public void DeleteUserPermissionForJig(string jigId, int permissionId, Action<string> callback)
	{
		var permId = permissionId.ToString();

		var uri = MakeDeletePermissionUrl(jigId, permId);

		var request = new HTTPRequest(new Uri(uri), HTTPMethods.Delete, delegate(HTTPRequest req, HTTPResponse response) {
			if (CheckRequestValidity(req, response)) {
				callback?.Invoke(String.Empty);
			} else {
				var rtrn = "We couldn't delete the Jig permission. Please try again.";
				callback?.Invoke(rtrn);
			}
		});
		request.AddDefaultHeaders();
		request.AddHeader("Content-Type", "application/json");
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		request.DownloadSettings.DisableCache = true;
		request.SendWithLog();
	}

	/// <summary>
	/// Sends all invitations in one bulk POST; the callback gets an empty string on success or a
	/// message, and the request is returned for aborting.
	/// </summary>
	public HTTPRequest InviteUserToJig(CreateBulkRequest invitation, Action<string> callback)
    {
		var uri = MakeBulkJigInviteUrl();
		var data = JsonUtility.ToJson(invitation);

		var req = new HTTPRequest(new Uri(uri), HTTPMethods.Post, delegate (HTTPRequest request, HTTPResponse response) {
			if (CheckRequestValidity(request, response)) {
				callback?.Invoke(String.Empty);
			} else {
				var rtrn = "We couldn't invite the user to the Jig. Please try again.";
				callback?.Invoke(rtrn);
			}
		});
		req.AddDefaultHeaders();
		req.AddRawData(data);
		req.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		req.DownloadSettings.DisableCache = true;
		req.SendWithLog();
		return req;
	}

	/// <summary>
	/// Resets the loaded jig with InitForNewJig, choosing Paid or Free from AccountManager.IsPro,
	/// refreshes the material list, then uploads the serialized jig as UTF-8 bytes. The indicator
	/// started here is stopped by the offline-demo branch or by the upload handler.
	/// </summary>
	public void CreateNewJig(string origin, string campaign = "Unknown")
	{
		LoadingIndicatorCanvasController.StartLoadingIndicator("CreatingJigIndicator", Vector3.zero, "Preparing new Jig");
		JigSingleton<DataManager>.Instance.JigData.InitForNewJig(AccountManager.Instance.IsPro ? JigMetaData.ProState.Paid : JigMetaData.ProState.Free);
		MaterialManager.Instance.UpdateMaterialList();

		var newJigBytes = System.Text.Encoding.UTF8.GetBytes(FileIOCore.SerializeJigData());

		UploadNewJigToServer(newJigBytes, origin, campaign);
	}

	/// <summary>
	/// In offline demo mode no request is sent: the jig receives a fixed id and NewJigCreated fires
	/// at once. Otherwise the bytes are POSTed with a 30 second timeout.
	/// </summary>
	private void UploadNewJigToServer(byte[] buf, string origin, string campaign)
	{
		if (IsOfflineDemo)
		{
			LoadingIndicatorCanvasController.StopLoadingIndicator("CreatingJigIndicator");
			DataManager.JigMetaData.Id = "XdEmOjIg";
			EventManager.TriggerEvent(Events.NewJigCreated);
			return;
		}

		var request = new HTTPRequest(new Uri(SelectSaveJigUrl()), HTTPMethods.Post,
			delegate(HTTPRequest httpRequest, HTTPResponse httpResponse)
			{
				OnRequestUploadNewJigFinished(httpRequest, httpResponse, origin, campaign);
			});

		request.AddDefaultHeaders();
		request.AddRawData(buf);
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS - 10);
		request.SendWithLog();
	}

	/// <summary>
	/// Only status 200 runs the success branch; another status that still passes
	/// CheckRequestValidity does nothing beyond stopping the indicator. The id, deep link and, when
	/// present, the JigMetadata version and date are stored before NewJigCreated fires, so
	/// listeners see them, and a lock is then requested without a callback.
	/// </summary>
	private void OnRequestUploadNewJigFinished(HTTPRequest request, HTTPResponse response, string origin, string campaign)
	{
		LoadingIndicatorCanvasController.StopLoadingIndicator("CreatingJigIndicator");

		if (CheckRequestValidity(request, response))
		{
			if (request.Response.StatusCode == 200)
			{
				JSONObject jsonResponse = JSONObject.Parse(request.Response.DataAsText);

				string jigId = jsonResponse.GetString("id");
				// A numeric id such as 1234 is converted through double.ToString, which gives 1234
				// without a decimal part.
				if (jigId == null)
				{
					//Sometimes the id is a number not a string
					jigId = jsonResponse.GetNumber("id").ToString();
				}
				DataManager.JigMetaData.Id = jigId;

				string jigDeepLink = jsonResponse.GetString("deeplinkURL");
				DataManager.JigMetaData.DeeplinkURL = jigDeepLink;

				//MetaData Version and updated date are returned during new Jig creation but not during updates
				//So be proactive and update the version ourselves
				JSONObject metaDataJson = jsonResponse.GetObject("JigMetadata");
				if (metaDataJson != null)
				{
					//gets a double value.
					double versionDoubleValue = metaDataJson.GetNumber("Version");
					DataManager.JigMetaData.Version = (int) versionDoubleValue;
					string dateUpdated = metaDataJson.GetString("DateUpdated");
					if (dateUpdated != null)
					{
						DataManager.JigMetaData.DateUpdated = dateUpdated;
					}
				}

				EventManager.TriggerEvent(Events.NewJigCreated);
				JigAnalytics.LogJigCreated(jigId, origin, campaign);
				Debug.Log("New Jig Created");

				RequestMUELock(jigId, null);
			}
		}
		else
		{
			Debug.LogError("Couldn't create new jig");
			QuanoRen.AlertManager.ShowGenericConnectionAlert("Oops!", false);
		}
	}

	#endregion

	#region Upload modified Jig to Workshop

	/// <summary>
	/// A coroutine that yields only while waiting for the ForceObj confirmation; the save itself
	/// runs through callbacks. Order: permission check, optional confirmation, indicator, then
	/// RequestMUELock, and only a granted lock reaches the upload in OnLockAcquired. callback gets
	/// false when the lock fails, otherwise the save result.
	/// </summary>
	public IEnumerator SaveJig(bool saveAs = false, string newName = "", Action<bool> callback = null, bool quiet = false, bool movoQuiet = true, bool updateFormatVersion = false)
    {
		// Without edit rights the user sees an alert and the coroutine ends without invoking
		// callback.
		if (!JigSingleton<DataManager>.Instance.JigData.JigMetaData.UserCanEdit())
        {
			string message = "You don't have permission to make changes to this Jig, or your session has expired. Try logging out and in again, or contact the owner of this Jig to request permission.";
			QuanoRen.AlertManager.ShowNativeAlert("Oops!", message, null, null, null, null);
			yield break;
		}

		// Staff guard: WaitUntil holds the coroutine until one of the two popup buttons sets
		// shouldContinue; choosing No ends the save without invoking callback.
		if (ForceObj && AccountManager.Instance.IsQuanoRenStaff)
		{
			bool? shouldContinue = null;
			PopupMediaPanel popup = UIManager.Instance.PopupMedia;
			popup.Configure("ForceObj is true\n", "Are you sure you want to save?", PopupType.None, false, "Don't show this again", false);
			popup.Show(
				PopupButton.Secondary(
					"No",
					() => { shouldContinue = false; }
					, true),
				PopupButton.Primary(
					"Yes",
					() => { shouldContinue = true; }, true)
			);
			yield return new WaitUntil(() => shouldContinue != null);

			if (!shouldContinue.Value)
				yield break;
		}

        // Local functions capture the coroutine's parameters, so saveAs, newName, quiet, movoQuiet
        // and callback reach the lock and save callbacks after the coroutine has returned.
        void OnLockAcquired(JigMetaData jig, bool success)
        {
	        if (success)
	        {
		        UpdateFormatVersionOnSave = updateFormatVersion;

		        // Analytics and the two-step user attribute are recorded before the upload, so
		        // they are logged even if the save then fails; the attribute needs at least one
		        // model and at least two stages.
		        int jigModelCount = JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Count;
		        int stepCount = StageManager.Instance.StageCount;
		        JigAnalytics.LogJigSaved(jigModelCount, stepCount, DataManager.JigMetaData.ProjectVisibility);

		        if (jigModelCount >= 1 && stepCount >= 2)
		        {
			        AccountManager.Instance.UpsertUserAttributesHasSavedJigWith2Steps();
		        }

		        // The flags are set and the current stage stored before the backup, pruning and
		        // serialization, so the uploaded data includes the latest stage and a backup
		        // exists if the request fails.
		        IsSaving = true;
		        GameManager.Instance.IsJigSaved = false;
		        StageManager.Instance.SaveCurrentStage();
		        AutoSaveManager.SaveBackup();
		        JigSingleton<DataManager>.Instance.JigData.JigModelData.CleanUpUnusedModels();
		        JigSingleton<DataManager>.Instance.JigData.JigAssets.CleanUpUnusedAssets();

		        if (UIController.Instance.MainCanvasController.PerformancePanelController != null && DataManager.JigMetaData.CanMovo)
		        {
			        UIController.Instance.MainCanvasController.PerformancePanelController.SetState(PerformancePanelController.OptimizationPanelState.LOADING);
		        }

		        // SaveToTestFile writes the jig locally and reports success without contacting the
		        // server.
		        if (SaveToTestFile)
		        {
			        FileIOCore.SaveJigToTestFile();

			        callback?.Invoke(true);
		        }
		        else
		        {
			        // Captured before the request, since a successful save changes it; the Movo
			        // upload uses it to know whether this was the jig's first save.
			        var hasJigBeenSavedOnce = JigSingleton<DataManager>.Instance.JigHasBeenSavedOnce();
			        // Save-as renames the jig, lowers visibility (public becomes private for pro
			        // users or link otherwise; link becomes private for pro users), clears
			        // categories and POSTs; SaveJigToServer then moves the current id into
			        // OriginalId.
			        if (saveAs)
			        {
				        DataManager.JigMetaData.ProjectName = newName;

				        if (DataManager.JigMetaData.ProjectVisibility == "public")
				        {
					        DataManager.JigMetaData.ProjectVisibility = AccountManager.Instance.IsPro ? "private" : "link";
				        }
				        else if (DataManager.JigMetaData.ProjectVisibility == "link" && AccountManager.Instance.IsPro)
				        {
					        DataManager.JigMetaData.ProjectVisibility = "private";
				        }

				        DataManager.JigMetaData.Categories.Clear();

				        SaveJigToServer(HTTPMethods.Post, true, (bool c) => OnAfterSaveJig(c, JigSingleton<DataManager>.Instance.JigData, hasJigBeenSavedOnce, quiet: movoQuiet));
			        }
			        else
			        {
				        SaveJigToServer(HTTPMethods.Put, false, (bool c) => OnAfterSaveJig(c, JigSingleton<DataManager>.Instance.JigData, hasJigBeenSavedOnce, quiet: movoQuiet));
			        }
		        }
	        }
	        else
	        {
		        // When quiet is true the indicator was never started here, so there is none to
		        // stop.
		        if (!quiet)
		        {
			        LoadingIndicatorCanvasController.StopLoadingIndicator("SavingJigIndicator");
		        }

		        callback?.Invoke(false);
	        }
        }

        // A failed save resets the performance panel to MAIN; a successful one goes on to Movo
        // only when MovoEnabled, MovoSupported and CanMovo all hold. The callback is invoked right
        // after UploadMovo is called, not from its completion, and Movo failure only updates the
        // panel.
        void OnAfterSaveJig(bool saveSuccess, JigData jigData, bool hasJigBeenSavedOnce, bool quiet = true)
        {
	        var performancePanel = UIController.Instance.MainCanvasController.PerformancePanelController;

	        if (!saveSuccess)
	        {
		        performancePanel.SetState(PerformancePanelController.OptimizationPanelState.MAIN);
		        callback?.Invoke(saveSuccess);
		        return;
	        }

	        if (!jigData.JigMetaData.MovoEnabled)
	        {
		        callback?.Invoke(saveSuccess);
		        return;
	        }

	        // An unsupported jig tells the panel that Movo failed, but the save itself is still
	        // reported as successful.
	        if (!jigData.JigMetaData.MovoSupported)
	        {
		        performancePanel.OnMovoComplete(false);
		        callback?.Invoke(saveSuccess);
		        return;
	        }

	        if (!jigData.JigMetaData.CanMovo)
	        {
		        callback?.Invoke(saveSuccess);
		        return;
	        }

	        performancePanel.OnMovoComplete(true);
	        GameManager.Instance.UploadMovo(jigData, hasJigBeenSavedOnce, quiet, movoSuccess =>
	        {
		        if (!movoSuccess)
		        {
			        UIController.Instance.MainCanvasController.PerformancePanelController.OnMovoComplete(movoSuccess);
		        }
	        });

	        callback?.Invoke(saveSuccess);
        }
        
        // Started before the lock request; it is stopped in OnLockAcquired when the lock fails or
        // at the end of OnRequestSaveJigFinished after the save.
        if (!quiet)
        {
            LoadingIndicatorCanvasController.StartLoadingIndicator("SavingJigIndicator", Vector3.zero, "Saving Jig");
        }
        
        RequestMUELock(JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id, OnLockAcquired);
    }
    
	/// <summary>
	/// The URL is built from the current id before save-as empties it, so the POST goes to the URL
	/// built from the source jig's id while the serialized body has an empty id. Uses a 120 second
	/// timeout and one retry attempt.
	/// </summary>
	private void SaveJigToServer(HTTPMethods method = HTTPMethods.Put, bool saveAs = false, Action<bool> callback = null)
	{
		string uri = MakeJigUrl(SelectSaveJigUrl(), JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id);

		if (saveAs)
		{
			DataManager.JigMetaData.OriginalId = DataManager.JigMetaData.Id;
			DataManager.JigMetaData.Id = String.Empty;
		}

		var buf = System.Text.Encoding.UTF8.GetBytes(FileIOCore.SerializeJigData());
		var request = new HTTPRequest(new Uri(uri), method,
			delegate(HTTPRequest httpRequest, HTTPResponse httpResponse) { OnRequestSaveJigFinished(httpRequest, httpResponse, saveAs, buf, callback); });

		request.AddDefaultHeaders();
		request.AddRawData(buf);
		request.SetTimeout(120);
		request.DownloadSettings.DisableCache = true;
		request.SetRetryAttempts(1);
		request.SendWithLog();
	}

	/// <summary>
	/// On success it applies the returned version and date and, when an id comes back, rewrites
	/// model, video and sound URLs from OriginalId to the new id. On failure it restores the source
	/// id for save-as, tries a resend, then picks an alert by request state and status. The
	/// indicator and IsSaving are reset on both paths, except after a resend.
	/// </summary>
	private void OnRequestSaveJigFinished(HTTPRequest request, HTTPResponse response, bool saveAs, byte[] dataSent, Action<bool> callback = null)
	{
		if (CheckRequestValidity(request, response))
		{
			Debug.Log("Jig saved successfully");
			JSONObject jsonResponse = JSONObject.Parse(request.Response.DataAsText);

			string jigId = jsonResponse.GetString("id");

			if (jsonResponse.ContainsKey("version"))
			{
				// The version arrives as a string in this response, unlike the numeric Version in
				// metadata responses, so int.Parse converts it.
				int jigVersion = int.Parse(jsonResponse.GetString("version"));
				DataManager.JigMetaData.Version = jigVersion;
			}
			// This only seems to be returned when creating a new Jig
			if (jsonResponse.ContainsKey("JigMetadata"))
			{
				JSONObject metaDataJson = jsonResponse.GetObject("JigMetadata");
				if (metaDataJson != null && metaDataJson.ContainsKey("DateUpdated"))
				{
					string dateUpdated = metaDataJson.GetString("DateUpdated");
					DataManager.JigMetaData.DateUpdated = dateUpdated;
				}
			}

			if (!string.IsNullOrEmpty(jigId))
			{
				// ModifyUrlTrunk swaps a /OriginalId/ path segment for /newId/, e.g.
				// .../abc12345/tex.png becomes .../xyz98765/tex.png; URLs without that segment are
				// left as they are.
				string jigHashToReplace = DataManager.JigMetaData.OriginalId;
				DataManager.JigMetaData.Id = jigId;

				//We need to change the url of in the jigs textures, since we are saving the jig as a new object.
				foreach (JigModel model in DataManager.JigModelData.Models)
				{
					model.Uri = ModifyUrlTrunk(model?.Uri, jigHashToReplace, jigId);
				}

				foreach (JigAsset vidAsset in JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos)
				{
					foreach (LangURI langURI in vidAsset.LangURIs)
					{
						langURI.Uri = ModifyUrlTrunk(langURI?.Uri, jigHashToReplace, jigId);
					}
				}

				foreach (JigAsset soundAsset in JigSingleton<DataManager>.Instance.JigData.JigAssets.Sounds)
				{
					foreach (LangURI langURI in soundAsset.LangURIs)
					{
						langURI.Uri = ModifyUrlTrunk(langURI?.Uri, jigHashToReplace, jigId);
					}
				}

				if (jsonResponse.ContainsKey("deeplinkURL"))
				{
					var jigDeepLink = jsonResponse.GetString("deeplinkURL");
					DataManager.JigMetaData.DeeplinkURL = jigDeepLink;
				}
				else
				{
					// A response without deeplinkURL clears the stored link, so the link from the
					// previous id is not kept.
					DataManager.JigMetaData.DeeplinkURL = string.Empty;
				}
			}

			//Update the new Jig thumb hash for all the URLs
			UpdateVideoAssetsUrl(DataManager.JigMetaData.Id);
			UpdateSoundAssetsUrl(DataManager.JigMetaData.Id);

			// With offline mode allowed, the device copy is updated with the exact bytes that were
			// sent, together with the updated metadata.
			if (AccountManager.Instance.OfflineModeAllowed)
			{
                FileIOCore.UpdateDeviceJig(DataManager.JigMetaData, dataSent);
			}

			GameManager.Instance.IsJigSaved = true;
			// The event's extra argument is the project name for save-as and null for a normal
			// save.
			EventManager.TriggerEvent(Events.JigSaved, null, saveAs ? JigSingleton<DataManager>.Instance.JigData.JigMetaData.ProjectName : null);

			if (callback != null) { callback(true); }
		}
		else
		{
            // Restores the source id first, so the loaded jig keeps its identity whether or not
            // the request is resent.
            if (saveAs && !DataManager.JigMetaData.OriginalId.IsNullOrEmpty())
            {
                DataManager.JigMetaData.Id = DataManager.JigMetaData.OriginalId;
            }

			// A resent request returns here, leaving the indicator, IsSaving and callback to its
			// final completion.
			if (request.TryResend(response)) {
				Debug.Log("Save request failed. Retrying...");
				return;
			}
			
			// Alerts are chosen in order: connection timeout, request timeout, then by status; 401
			// also deletes the local backup for this id, and 422 opens the conflict popup instead
			// of an alert.
			if (request.State == HTTPRequestStates.ConnectionTimedOut)
			{
				AlertManager.ShowNativeAlert("Oops!", "Couldn't connect to QuanoRen servers, the connection timed out. A backup has been created.\nCheck your Internet connection and try again.");
			}
			else if (request.State == HTTPRequestStates.TimedOut)
			{
				AlertManager.ShowNativeAlert("Oops!", "Something went wrong and we couldn't save your Jig. A backup has been created.\nPlease try again.");
			}
			else if (response != null)
            {
                if (response.StatusCode == 401)
                {
                    AlertManager.ShowNativeAlert("Oops!", "You don't have permission to make changes to this Jig, or your session has expired. Try logging out and in again, or contact the owner of this Jig to request permission.");
                    FileIOCore.DeleteBackupFile(DataManager.JigMetaData.Id);
                }
                else if (response.StatusCode == 422)
                {
                    // show conflict alert
                    UIController.Instance.ShowConflictPopup(DataManager.JigMetaData, false);
                }
                else
                {
                    AlertManager.ShowNativeAlert("Oops!", $"Something went wrong and we couldn't " +
                       $"save your Jig (Code {response.StatusCode}). A backup has been created.\n" +
                       "Please try again.");
                }
            }
            else
            {
                AlertManager.ShowNativeAlert("Oops!", "Your Jig couldn't be saved. A backup has been created.\nCheck your Internet connection and try again.");
            }

			if (callback != null) { callback(false); }
		}

		LoadingIndicatorCanvasController.StopLoadingIndicator("SavingJigIndicator");
		IsSaving = false;
	}

	/// <summary>
	/// Status 200 or 304 fires WorkshopVersionReceived with the raw body as payload; any other
	/// status logs and fires WorkshopVersionCheckFailed.
	/// </summary>
	private void OnRequestWorkshopVersionComplete(HTTPRequest originalRequest, HTTPResponse response)
	{
		if (response.StatusCode == 200 || response.StatusCode == 304)
		{
			Debug.Log("QuanoRen Version retrieved.");
			EventManager.TriggerEvent(Events.WorkshopVersionReceived, null, response.DataAsText);
		}
		else
		{
			Debug.Log("Oops, can't get QuanoRen version: " + response.StatusCode + " - " + response.Message + " Data: " + response.DataAsText);
			EventManager.TriggerEvent(Events.WorkshopVersionCheckFailed);
		}
	}

	#endregion

	#region Download and upload models to 3D Library

	/// <summary>
	/// Lists the current tenant's v1 library filtered by the visibility query; the shared handler
	/// wraps the returned JSON array under a Models key.
	/// </summary>
	public HTTPRequest DownloadTenantModelLibrary(string visibility, Action<JSONObject> callback = null)
	{
		var currentOrganizationId = AccountManager.Instance.CurrentTenantId;
		var downloadModelCategoriesRequest = new HTTPRequest(new Uri(GetTenantLibraryUrl(currentOrganizationId) + "?visibility=" + visibility),
															 HTTPMethods.Get,
															 delegate (HTTPRequest req, HTTPResponse res) { OnDownloadLibraryFinished(req, res, callback); });

		downloadModelCategoriesRequest.AddDefaultHeaders();
		downloadModelCategoriesRequest.AddHeader("Accept-Encoding", "gzip");
		downloadModelCategoriesRequest.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		downloadModelCategoriesRequest.SendWithLog();
		return downloadModelCategoriesRequest;
	}

	/// <summary>
	/// Builds a v2 library URL: the public library uses tenant 1, other types the current tenant.
	/// Example: tenant library, categories [3,5], keyword gear gives
	/// .../library/v2?visibility[eq]=tenant&amp;categories[intersects]=3,5&amp;display_name[like]=*gear*
	/// (percent-encoded)&amp;sort=date_updated,desc&amp;limit=3750.
	/// </summary>
	private string GetLibraryPaginatedUrl(ModelStorePanelController.LibraryTypes type, List<int> categories = null, string keywordFilter = "")
	{
		var tenantId = type == ModelStorePanelController.LibraryTypes.PublicLibrary
			? 1
			: JigSingleton<AccountManager>.Instance.CurrentTenantId;

		var visibilityQueryParameter = GetVisibilityQueryParam(type);
		var categoryQueryParameter = GetCategoryQueryParam(categories);
		var keywordQueryParameter = GetKeywordFilterQueryParam(keywordFilter);
		var sortQueryParameter = GetSortQueryParam(type);
		// The limit is always present, as is the visibility part, so the query is never empty and
		// the ? is always appended.
		var limitQueryParameter = "limit=3750";

		List<string> queryStrings = new();

		if (!string.IsNullOrEmpty(visibilityQueryParameter))
		{
			queryStrings.Add(visibilityQueryParameter);
		}

		if (!string.IsNullOrEmpty(categoryQueryParameter))
		{
			queryStrings.Add(categoryQueryParameter);
		}

		if (!string.IsNullOrEmpty(keywordQueryParameter))
		{
			queryStrings.Add(keywordQueryParameter);
		}

		if (!string.IsNullOrEmpty(sortQueryParameter))
		{
			queryStrings.Add(sortQueryParameter);
		}
		
		if (!string.IsNullOrEmpty(limitQueryParameter))
		{
			queryStrings.Add(limitQueryParameter);
		}

		var url = GetTenantLibraryV2Url(tenantId) ?? "";
		
		if (queryStrings.Any())
		{
			url += "?" + string.Join("&", queryStrings);
		}
		
		return url;
	}

	/// <summary>
	/// Any type other than TenantLibrary, including values not listed, falls to public through the
	/// shared default label.
	/// </summary>
	private string GetVisibilityQueryParam(ModelStorePanelController.LibraryTypes type)
	{
		var visibilityQueryParameter = "visibility[eq]=";
		switch (type)
		{
			case ModelStorePanelController.LibraryTypes.PublicLibrary:
			default:
				visibilityQueryParameter += "public";
				break;
			case ModelStorePanelController.LibraryTypes.TenantLibrary:
				visibilityQueryParameter += "tenant";
				break;
		}

		return visibilityQueryParameter;
	}

	private string GetCategoryQueryParam(List<int> categories)
	{
		if (!categories.IsNullOrEmpty())
		{
			// Category ids are joined with commas, e.g. [3,5] becomes categories[intersects]=3,5;
			// a null or empty list adds nothing.
			return "categories[intersects]=" + string.Join(",", categories);
		}

		return "";
	}

	private string GetKeywordFilterQueryParam(string keywordFilter)
	{
		if (!keywordFilter.IsNullOrEmpty())
		{
			var wildCardWrappedKeyword = "*" + keywordFilter + "*";
			return "display_name[like]=" + Uri.EscapeDataString(wildCardWrappedKeyword);
		}
		
		return "";
	}

	/// <summary>
	/// Non-public lists are sorted by date_updated descending; the public list sends no sort
	/// parameter.
	/// </summary>
	private string GetSortQueryParam(ModelStorePanelController.LibraryTypes type)
	{
		if (type != ModelStorePanelController.LibraryTypes.PublicLibrary)
			return "sort=date_updated,desc";

		return "";
	}

	/// <summary>
	/// Offline demo returns the bundled library synchronously with no request, which is why null is
	/// returned; callers must handle a null request. Online requests disable the cache.
	/// </summary>
	public HTTPRequest DownloadModelLibraryPaginated(ModelStorePanelController.LibraryTypes type, List<int> categories, Action<JSONObject> onComplete = null, string keywordFilter = "")
	{
		if (IsOfflineDemo)
		{
			var jSON_ModelStoreList = FileIOCore.LoadModelLibraryFromResource();
			onComplete?.Invoke(jSON_ModelStoreList);
			return null;
		}

		HTTPRequest request =
			new HTTPRequest(new Uri(GetLibraryPaginatedUrl(type, categories, keywordFilter)),
				HTTPMethods.Get,
				delegate(HTTPRequest httpRequest, HTTPResponse httpResponse)
				{
					OnDownloadLibraryPaginatedFinished(httpRequest, httpResponse, onComplete);
				});

		request.AddDefaultHeaders();
		request.AddHeader("Accept-Encoding", "gzip");
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);

		request.DownloadSettings.DisableCache = true;
		request.SendWithLog();
		return request;
	}
	
	public HTTPRequest DownloadModelLibrary(Action<JSONObject> callback = null)
	{
		if (IsOfflineDemo)
		{
			var jSON_ModelStoreList = FileIOCore.LoadModelLibraryFromResource();
			callback?.Invoke(jSON_ModelStoreList);
			return null;
		}

		HTTPRequest request =
			new HTTPRequest(new Uri(LibraryUrl), HTTPMethods.Get, delegate(HTTPRequest req, HTTPResponse resp) { OnDownloadLibraryFinished(req, resp, callback); });
		request.AddDefaultHeaders();
		request.AddHeader("Accept-Encoding", "gzip");
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		request.SendWithLog();
		return request;
	}

	/// <summary>
	/// async void: the JSON array is parsed by awaiting FileIOWorkshop.ParseAsync and wrapped under
	/// Models before the callback. An aborted request produces neither a callback nor
	/// DownloadingLibraryFailed.
	/// </summary>
	private async void OnDownloadLibraryFinished(HTTPRequest originalHttpRequest, HTTPResponse response, Action<JSONObject> callback)
	{
		if (CheckRequestValidity(originalHttpRequest, response))
		{
			var resultText = response.DataAsText;

			var JSON_ModelStoreList = new JSONObject();
			var hasJigs = await FileIOWorkshop.ParseAsync<JSONArray>(resultText, JSONArray.Parse);
			JSON_ModelStoreList.Add("Models", hasJigs);

			// Retail demo builds also write the raw body to a file through FileIOCore.
			if (SaveForRetailDemo)
			{
				FileIOCore.SaveModelLibraryToFile(response.DataAsText);
			}

			callback?.Invoke(JSON_ModelStoreList);
		}
		else
		{
			if (originalHttpRequest.State != HTTPRequestStates.Aborted)
			{
				callback?.Invoke(null);
				EventManager.TriggerEvent(Events.DownloadingLibraryFailed);	
			}
		}
	}

	/// <summary>
	/// Offline demo: the public library gets the bundled categories, which may be null with an
	/// error logged, and other libraries an empty ModelCategories, both synchronously with a null
	/// return. Online, TenantLibrary uses the tenant v2 categories URL and every other type the
	/// public one.
	/// </summary>
	public HTTPRequest DownloadModelCategoryList(ModelStorePanelController.LibraryTypes libraryType, Action<ModelStorePanelController.LibraryTypes, ModelCategories> onSuccess = null)
	{
		if (IsOfflineDemo)
		{
			if (libraryType == ModelStorePanelController.LibraryTypes.PublicLibrary)
			{
				var publicCategories = FileIOCore.LoadCategoryListFromResource();
				if (publicCategories == null)
				{
					Debug.LogError("Offline demo public category resource failed to load.");
				}

				onSuccess?.Invoke(libraryType, publicCategories);
			}
			else
			{
				// Typically, an empty category list indicates a failure to load categories.
				// However, for non-public libraries, no categories exist and are not needed
				// in the offline demo. Therefore we return an empty category list.
				onSuccess?.Invoke(libraryType, new ModelCategories());
			}
			return null;
		}
		
		string url;
		switch (libraryType)
		{
			case ModelStorePanelController.LibraryTypes.PublicLibrary:
			default:
				url = LibraryUrl + "/categories";
				break;
			case ModelStorePanelController.LibraryTypes.TenantLibrary:
				var currentOrganizationId = AccountManager.Instance.CurrentTenantId;
				url = GetTenantLibraryV2Url(currentOrganizationId) + "/categories";
				break;
		}

		HTTPRequest request =
			new HTTPRequest(new Uri(url), HTTPMethods.Get, delegate(HTTPRequest req, HTTPResponse resp)
			{
				OnDownloadModelCategoryListFinished(req, resp, libraryType, onSuccess);
			});
		request.AddDefaultHeaders();
		request.AddHeader("Accept-Encoding", "gzip");
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		request.SendWithLog();
		return request;
	}

	/// <summary>
	/// Aborted requests invoke nothing; other failures pass null categories together with the
	/// library type so the caller knows which list failed.
	/// </summary>
	private void OnDownloadModelCategoryListFinished(HTTPRequest originalHttpRequest, HTTPResponse response, ModelStorePanelController.LibraryTypes libraryType, Action<ModelStorePanelController.LibraryTypes, ModelCategories> callback)
	{
		if (CheckRequestValidity(originalHttpRequest, response))
		{
			if (SaveForRetailDemo)
			{
				FileIOCore.SaveCategoryListToFile(response.DataAsText);
			}

			var modelCategories = JigUtilities.TryFromJson<ModelCategories>(response.DataAsText);
			callback?.Invoke(libraryType, modelCategories);
		}
		else
		{
			if (originalHttpRequest.State != HTTPRequestStates.Aborted)
			{
				callback?.Invoke(libraryType, null);
			}
		}
	}

	/// <summary>
	/// POST creates an entry; PUT to .../library/v1/{id} is used only when overwrite is set and the
	/// entry already has a positive id, so overwrite with id 0 still creates. Headers and URL use
	/// the entry's own tenant, which may differ from the current tenant.
	/// </summary>
	public void UploadModelToLibrary(LibraryEntry<LibraryModel> libraryEntry, bool overwrite = false, Action<bool, bool> onModelUploadFinished = null, Action<bool> onThumbnailUploadFinished = null)
	{
		HTTPMethods httpMethod = HTTPMethods.Post;
		var tenantId = libraryEntry.TenantId;

		// The difference in the 'post' and 'put' URLs, is that 'put' contains the library entry id on the end, IE .../library/v1/id
		var url = GetTenantLibraryUrl(tenantId);
		if (overwrite && libraryEntry.Id > 0)
		{
			url += $"/{libraryEntry.Id}";
			httpMethod = HTTPMethods.Put;
		}

		var data = JsonUtility.ToJson(libraryEntry);

		var req = new HTTPRequest(new Uri(url), httpMethod,
			delegate(HTTPRequest request, HTTPResponse response) { OnUploadModelToLibraryFinished(request, response, libraryEntry, onModelUploadFinished, onThumbnailUploadFinished); });
		req.AddRawData(data);

		LoadingIndicatorCanvasController.StartLoadingIndicator("UploadModelIndicator", Vector3.zero, "Saving to library...");
		req.AddDefaultHeaders(tenantId);
		req.DownloadSettings.DisableCache = true;
		req.SendWithLog(data);
	}

	private void OnUploadModelToLibraryFinished(HTTPRequest originalrequest, HTTPResponse response, LibraryEntry<LibraryModel> libraryEntry, Action<bool, bool> onModelUploadFinished, Action<bool> onThumbnailUploadFinished)
	{
		if (CheckRequestValidity(originalrequest, response))
		{
			var jsonResponse = originalrequest.Response.DataAsText;

			if (originalrequest.MethodType == HTTPMethods.Post)
			{
				var result = JSONObject.Parse(jsonResponse);
				// The new id is stored in libraryEntry before the thumbnail upload starts, because
				// the thumbnail URL is built from it.
				libraryEntry.Id = (int) result.GetNumber("id");

				Debug.Log($"{libraryEntry.DisplayName}: Model uploaded successfully. Id = {libraryEntry.Id}");
			}
			else if (originalrequest.MethodType == HTTPMethods.Put)
			{
				Debug.Log($"{libraryEntry.DisplayName}: Model updated successfully.");
			}

			// The model callback receives true plus whether a thumbnail upload follows, so callers
			// know whether to wait for onThumbnailUploadFinished as well.
			var thumbnailToUpload = libraryEntry.ThumbnailData != null;
			if (thumbnailToUpload)
			{
				UploadLibraryModelThumbnail(originalrequest.MethodType, libraryEntry, onThumbnailUploadFinished);
			}

			onModelUploadFinished?.Invoke(true, thumbnailToUpload);
			if (originalrequest.MethodType == HTTPMethods.Post)
			{
				JigAnalytics.LogTenantModelUploaded(libraryEntry, AccountManager.Instance.CurrentTenantId);
			}
			else if (originalrequest.MethodType == HTTPMethods.Put)
			{
				JigAnalytics.LogTenantModelUpdated(libraryEntry, AccountManager.Instance.CurrentTenantId);
			}
		}
		else
		{
			onModelUploadFinished?.Invoke(false, false);
			Debug.Log("Model upload was unsuccessful.");
		}

		LoadingIndicatorCanvasController.StopLoadingIndicator("UploadModelIndicator");
	}

	/// <summary>
	/// Offline demo loads the entry from resources and does not pass onImportCallback on. Online,
	/// the entry JSON is fetched from the public or tenant entry URL with a 120 second timeout.
	/// </summary>
	public void DownloadLibraryModel(LibraryEntry<LibraryModel> modelEntry, bool showLoadingIndicator = true, Action<bool> onImportCallback = null)
	{
		if (IsOfflineDemo)
		{
			FileIOCore.LoadLibraryModelEntryFromResource(modelEntry.Id);
			return;
		}

		if (showLoadingIndicator)
		{
			LoadingIndicatorCanvasController.StartLoadingIndicator("LibraryModelDownloadIndicator", Vector3.zero, "Downloading 3D Object...");
		}

		var request = new HTTPRequest(new Uri(MakeLibraryEntryUrl(modelEntry)), (req, resp) => { OnDownloadLibraryModelFinished(req, resp, onImportCallback); });
		request.AddDefaultHeaders();
		request.SetTimeout(120);
		request.SendWithLog($"Downloading {modelEntry.DisplayName}. Id: {modelEntry.Id}");
	}

	/// <summary>
	/// A parsed entry first becomes a new JigModel, and its ItemUrl is then downloaded into that
	/// model's index in the model list; an empty ItemUrl means the object is still processing and
	/// the import fails with an alert.
	/// </summary>
	private void OnDownloadLibraryModelFinished(HTTPRequest originalHttpRequest, HTTPResponse response, Action<bool> onImportCallback)
	{
		if (CheckRequestValidity(originalHttpRequest, response))
		{
			LibraryEntry<LibraryModel> modelEntry = JigUtilities.TryFromJson<LibraryEntry<LibraryModel>>(response.DataAsText);
			if (modelEntry != null)
			{
				// The raw entry JSON is stored on disk when either retail demo saving or device
				// saving is on, keyed by the entry id.
				if (ServerManager.Instance.SaveForRetailDemo || ServerManager.Instance.SaveJigsToDevice)
				{
					FileIOCore.SaveLibraryEntryToFile(response.DataAsText, modelEntry.Id);
				}

				var jigModel = GameManager.ModelLoader.MakeNewJigModelFromLibraryEntry(modelEntry);
				if (!String.IsNullOrEmpty(modelEntry.Item.ItemUrl))
				{
					ServerManager.Instance.DownloadModel(modelEntry.Item.ItemUrl, DataManager.JigModelData.Models.IndexOf(jigModel), true, modelEntry.Item, false, null, onImportCallback);
				}
				else
				{
					QuanoRen.AlertManager.ShowNativeAlert("Oops!", "It looks like this object is still processing. Depending on the size of the file this can take up to a few minutes. Please wait a little and try again.");
					LoadingIndicatorCanvasController.StopLoadingIndicator("LibraryModelDownloadIndicator");
					EventManager.TriggerEvent(Events.DownloadingModelFromStoreFailed);
					onImportCallback?.Invoke(false);
				}
			}
		}
		else
		{
			LoadingIndicatorCanvasController.StopLoadingIndicator("LibraryModelDownloadIndicator");
			QuanoRen.AlertManager.ShowGenericConnectionAlert("Oops!", false);
			EventManager.TriggerEvent(Events.DownloadingModelFromStoreFailed);
			onImportCallback?.Invoke(false);
		}
	}

	/// <summary>
	/// Deletes through the public or tenant entry URL; success needs a valid response whose
	/// IsSuccess is true, after which analytics run and LibraryModelDeleted fires with the entry.
	/// </summary>
	public void DeleteEntryFromLibrary(LibraryEntry<LibraryModel> libraryEntry, Action<bool> callback)
	{
		var request = new HTTPRequest(new Uri(MakeLibraryEntryUrl(libraryEntry)), HTTPMethods.Delete,
			delegate(HTTPRequest req, HTTPResponse resp) { OnRequestDeleteModelFromStoreFinished(req, resp, libraryEntry, callback); });
		request.AddDefaultHeaders();

		LoadingIndicatorCanvasController.StartLoadingIndicator("UploadModelIndicator", Vector3.zero, "Deleting object...");
		Debug.Log("Deleting model:  " + libraryEntry.Id);
		request.SendWithLog();
	}

	private void OnRequestDeleteModelFromStoreFinished(HTTPRequest originalrequest, HTTPResponse response, LibraryEntry<LibraryModel> libraryEntry, Action<bool> callback)
	{
		if (CheckRequestValidity(originalrequest, response))
		{
			if (originalrequest.Response.IsSuccess)
			{
				callback?.Invoke(true);
				JigAnalytics.LogTenantModelDeleted(libraryEntry, AccountManager.Instance.CurrentTenantId);
				EventManager.TriggerEvent(Events.LibraryModelDeleted, libraryEntry);
			}
			else
			{
				callback?.Invoke(false);
			}
		}
		else
		{
			callback?.Invoke(false);
		}

		LoadingIndicatorCanvasController.StopLoadingIndicator("UploadModelIndicator");
	}

	/// <summary>
	/// Uses the same verb as the model request, POST for a new entry and PUT for an update, and
	/// sends the PNG bytes as the multipart thumbnail field named model-{id}.png with cl=6x6 and
	/// mode=thorough in the query.
	/// </summary>
	private void UploadLibraryModelThumbnail(HTTPMethods method, LibraryEntry<LibraryModel> entry, Action<bool> onThumbnailUploadFinished = null)
	{
		var req = new HTTPRequest(new Uri(MakeLibraryModelThumbnailUploadUrl(entry.TenantId, entry.Id) + "?cl=6x6&mode=thorough"), method,
			(request, response) => { OnRequestUploadModelThumbnailFinished(request, response, entry.Id, onThumbnailUploadFinished); });
		req.AddDefaultHeaders(entry.TenantId);
		req.UploadSettings.UploadStream = new Best.HTTP.Request.Upload.Forms.MultipartFormDataStream()
			.AddStreamField("thumbnail", new MemoryStream(entry.ThumbnailData), $"model-{entry.Id}.png");
		req.SendWithLog();
	}

	private void OnRequestUploadModelThumbnailFinished(HTTPRequest originalRequest, HTTPResponse response, int libraryEntryId, Action<bool> onThumbnailUploadFinished = null)
	{
		if (CheckRequestValidity(originalRequest, response))
		{
			if (originalRequest.Response.IsSuccess)
			{
				var url = JSONObject.Parse(originalRequest.Response.DataAsText).GetString("thumbnailURL");
				Debug.Log($"{libraryEntryId}: Thumbnail uploaded successfully. URL = {url}");
				onThumbnailUploadFinished?.Invoke(true);
			}
			else
			{
				Debug.LogError(libraryEntryId + ": Thumbnail upload failed.");
				onThumbnailUploadFinished?.Invoke(false);
			}
		}
	}

	/// <summary>
	/// Either branch yields a .png URL, e.g. .../thumb.jpg becomes .../thumb.png. The file name
	/// without extension is the key in ActiveThumbnailRequests, so a second request for the same
	/// thumbnail while one is in flight is dropped.
	/// </summary>
	public void DownloadModelStoreThumbnail(string url, ModelTileController modelTile)
	{
		if (url.IsNullOrEmpty())
		{
			Debug.LogError("Model store thumbnail URL was empty/null");
			return;
		}

		url = AppendAPIHostToUrl(url);
		url = SetUrlToCurrentDomain(url);

		var extension = ".png";
		if (SaveForRetailDemo || IsOfflineDemo)
		{
			url = Path.ChangeExtension(url, "png");
		}
		else
		{
			url = Path.ChangeExtension(url, extension);
		}

		var key = Path.GetFileNameWithoutExtension(url);
		if (ActiveThumbnailRequests.ContainsKey(key))
		{
			return;
		}

		HTTPRequest request = new HTTPRequest(new Uri(url), delegate (HTTPRequest req, HTTPResponse resp) { OnRequestDownloadModelStoreThumbnailFinished(req, resp, modelTile); });
		request.AddDefaultHeaders();
		request.AddHeader("Accept-Encoding", "gzip");

		ActiveThumbnailRequests.Add(key, request);
		request.SendWithLog();
	}

	/// <summary>
	/// The key is recomputed from the request URI, matching the key used when sending. A response
	/// is applied only while its key is still registered, and the key is removed on both paths so
	/// the thumbnail can be requested again.
	/// </summary>
	private void OnRequestDownloadModelStoreThumbnailFinished(HTTPRequest request, HTTPResponse response, ModelTileController modelTile)
	{
		var key = Path.GetFileNameWithoutExtension(request.Uri.ToString());

		if (CheckRequestValidity(request, response, false) && ActiveThumbnailRequests.ContainsKey(key))
		{
			ActiveThumbnailRequests.Remove(key);

			// Returns after the key is removed but before any texture is built when
			// GameManager.Instance is null.
			if (GameManager.Instance == null) return;

			var extension = Path.GetExtension(request.Uri.ToString());
			if (SaveJigsToDevice)
			{
				FileIOCore.SaveModelThumbnailToFile(Path.GetFileName(request.Uri.ToString()), modelTile.ModelId.ToString(), response.Data);
			}

			Texture2D thumbnail = TextureLoader.MakeTexture2D(response.Data, extension);
			modelTile.SetSprite(thumbnail);
		}
		else
		{
			if (ActiveThumbnailRequests.ContainsKey(key))
			{
				ActiveThumbnailRequests.Remove(key);
			}
		}
	}

	#endregion

	#region Upload Jig Thumbnail

	/// <summary>
	/// PUTs the Movo data as a multipart field, requires status success and a queue id, then polls
	/// the queue quietly. totalTime is -1 unless DateUpdated is after DateTime.MinValue; analytics
	/// get it with the sub-object and triangle counts. Every branch ends in OnMovoUploadFinished,
	/// which calls back and stops the indicator when not quiet.
	/// </summary>
	public void UploadMovoJig(string jigId, byte[] inputJsonData, int originalSubObjs, int movoSubObjs, bool quiet = true, Action<bool> callback = null)
	{
		void OnMovoUploadFinished(bool success)
		{
			callback?.Invoke(success);
			if (!quiet)
			{
				LoadingIndicatorCanvasController.StopLoadingIndicator("MovoIndicator");
			}
		}

		if (!quiet)
		{
			LoadingIndicatorCanvasController.StartLoadingIndicator("MovoIndicator", Vector3.zero, "Saving Jig");
		}

		var request = new HTTPRequest(new Uri(GetMovoJigUrl(jigId)), HTTPMethods.Put,
			delegate(HTTPRequest req, HTTPResponse res)
			{
				if (!CheckRequestValidity(req, res))
				{
					OnMovoUploadFinished(false);
					return;
				}

				JSONObject jsonResponse = JSONObject.Parse(res.DataAsText);
				string status = jsonResponse.GetString("status");
				if (status.IsNullOrEmpty() || status != "success")
				{
					OnMovoUploadFinished(false);
					return;
				}

				string queueId = jsonResponse.GetString("queueId");
				UIController.Instance.MainCanvasController.PerformancePanelController.SetLoadingStage(1);
				if (queueId.IsNullOrEmpty())
				{
					Debug.LogError("Jig model upload was unsuccessful: No queue id.");
					OnMovoUploadFinished(false);
					return;
				}

				GetQueuedItem(queueId, PipelineIntents.IntentMovoUpload, result =>
				{
					long startTime = 0L;
					long totalTime = -1L;
					if (result.DateUpdated.ToUniversalTime() > DateTimeOffset.MinValue.UtcDateTime)
					{
						startTime = ((DateTimeOffset) result.DateCreated).ToUnixTimeMilliseconds();
						totalTime = ((DateTimeOffset) result.DateUpdated).ToUnixTimeMilliseconds() - startTime;
					}

					Debug.Log("Movo total time: " + totalTime);
					JigAnalytics.LogMovoUploadComplete(totalTime, originalSubObjs, movoSubObjs, JigSingleton<DataManager>.Instance.JigData.JigModelData.TriangleCount);
					OnMovoUploadFinished(result.IsSuccess);
				}, true);
			});
		request.UploadSettings.UploadStream = new Best.HTTP.Request.Upload.Forms.MultipartFormDataStream()
			.AddStreamField("jig_movo", new MemoryStream(inputJsonData), "jigMovo");
		request.AddDefaultHeaders();
		request.SetTimeout(90);
		request.DownloadSettings.DisableCache = true;
		request.SendWithLog();
	}

	/// <summary>
	/// Null metadata fails at once. Otherwise a lock is requested, and a refused lock ends without
	/// invoking callback. PUT is used when overwrite is set or a real thumbnail URL exists, POST
	/// otherwise; only PUT passes DateUpdated to the URL builder.
	/// </summary>
	public void UploadJigThumbnail(JigMetaData jigMetaData, byte[] thumb, bool overwrite = true, string compressionLevel = "6x6", string compressionSpeed = "medium", Action<bool> callback = null)
	{
		if (jigMetaData == null)
		{
			Debug.LogError("JigMetaData was null. Cannot upload Jig thumbnail");
			callback?.Invoke(false);
			return;
		}

		JigSingleton<ServerManager>.Instance.RequestMUELock(jigMetaData.Id, (_, success) =>
		{
			if (success)
			{
				var method = HTTPMethods.Post;
				// && binds tighter than ||, so overwrite alone forces PUT; without it the URL must
				// be non-empty and not contain placeholder.
				if (overwrite || !jigMetaData.ThumbnailURL.IsNullOrEmpty() && !jigMetaData.ThumbnailURL.Contains("placeholder"))
				{
					method = HTTPMethods.Put;
				}

				var uri = method == HTTPMethods.Post
					? new Uri(MakeJigThumbnailUploadUrl(jigMetaData.Id, compressionLevel, compressionSpeed, jigMetaData.Version, ""))
					: new Uri(MakeJigThumbnailUploadUrl(jigMetaData.Id, compressionLevel, compressionSpeed, jigMetaData.Version, jigMetaData.DateUpdated));

				// Captured so the handler and the lock release use the jig that was uploaded, even
				// if DataManager switches to another jig meanwhile.
				var uploadingJigId = jigMetaData.Id;
				var request = new HTTPRequest(uri, method, delegate(HTTPRequest req, HTTPResponse res)
				{
					OnRequestUploadNewThumbnailFinished(req, res, uploadingJigId, callback);
					// onlyIfJigNotLoaded keeps the lock when this jig is still the loaded one,
					// since the user may still be editing it.
					JigSingleton<ServerManager>.Instance.ReleaseMUELock(uploadingJigId, null, true);
				});
				request.AddDefaultHeaders();
				request.SetTimeout(300);
				request.DownloadSettings.DisableCache = true;
				request.UploadSettings.UploadStream = new Best.HTTP.Request.Upload.Forms.MultipartFormDataStream()
					.AddStreamField("image", new MemoryStream(thumb), "jig-" + uploadingJigId + "-color");
				request.SendWithLog();
			}
		});
	}

	/// <summary>
	/// Returned metadata is applied only if its id still matches the loaded jig; otherwise only the
	/// callback fires. A 401 alerts, and a 422 opens the conflict popup only while the user is
	/// editing that same jig.
	/// </summary>
	private void OnRequestUploadNewThumbnailFinished(HTTPRequest originalRequest, HTTPResponse response, string uploadingJigId, Action<bool> callback)
	{
		if (CheckRequestValidity(originalRequest, response))
		{
			if (originalRequest.Response.IsSuccess)
			{
				var thumbnailResponse = JsonConvert.DeserializeObject<ThumbnailResponse>(originalRequest.Response.DataAsText);
				if (thumbnailResponse == null)
				{
					Debug.LogError("Thumbnail response was null.");
					callback?.Invoke(false);
					return;
				}

				var thumbnailUrl = thumbnailResponse.ThumbnailUrl;
				if (!thumbnailUrl.IsNullOrEmpty())
				{
					Debug.Log("Thumb uploaded successfully. URL = " + thumbnailUrl);
					var updatedMetaData = thumbnailResponse.JigMetaData;
					if (updatedMetaData != null && JigSingleton<DataManager>.Instance.JigIdMatches(updatedMetaData.Id))
					{
						DataManager.JigMetaData.HasThumbnail = true;
						DataManager.JigMetaData.ThumbnailURL = thumbnailUrl;
						DataManager.JigMetaData.Version = updatedMetaData.Version;
						if (updatedMetaData.DateUpdated != null)
						{
							DataManager.JigMetaData.DateUpdated = updatedMetaData.DateUpdated;
						}

						if (AccountManager.Instance.OfflineModeAllowed)
						{
							FileIOCore.UpdateDeviceJig(DataManager.JigMetaData, null);
						}

						EventManager.TriggerEvent(Events.UploadThumbnailFinished, updatedMetaData.Id, true);
					}
					else
					{
						Debug.Log("Thumbnail upload completed for Jig " + updatedMetaData?.Id + ", but user has switched to Jig " + DataManager.JigMetaData.Id + ". Skipping metadata update.");
					}

					callback?.Invoke(true);
				}
				else
				{
					callback?.Invoke(false);
				}
			}
			else
			{
				Debug.Log("Thumb upload was unsuccessful.");
				callback?.Invoke(false);
			}
		}
		else if (response != null)
		{
			if (response.StatusCode == 401)
			{
				AlertManager.ShowNativeAlert("Oops!", "You don't have permission to make changes to this Jig, or your session has expired. Try logging out and in again, or contact the owner of this Jig to request permission.");
			}
			else if (response.StatusCode == 422 && GameManager.Instance.IsEditingJig && JigSingleton<DataManager>.Instance.JigIdMatches(uploadingJigId))
			{
				UIController.Instance.ShowConflictPopup(DataManager.JigMetaData, false);
			}

			EventManager.TriggerEvent(Events.UploadThumbnailFinished, uploadingJigId, false);
			Debug.Log("Thumbnail upload failed for Jig " + uploadingJigId);
			callback?.Invoke(false);
		}
	}

	/// <summary>
	/// Intent strings used in requests and polling: GetQueuedItem picks its progress message from
	/// them and PipelineResult maps each to a file extension.
	/// </summary>
	public struct PipelineIntents
	{
		public const string IntentJigModel          = "jig-model";
		public const string IntentJigModelGlb       = "jig-model-glb";
		public const string IntentJigThumbnail      = "jig-thumbnail";
		public const string IntentJigModelTexture   = "jig-model-texture";
		public const string IntentJigVideo          = "jig-video";
		public const string IntentJigSound          = "jig-sound";
		public const string IntentLibraryModel      = "library-model";
		public const string IntentLibraryThumbnail  = "library-thumbnail";
		public const string IntentMovoUpload        = "movo-upload";
		public const string IntentMemeMeta          = "model-mememeta";

		/// <summary>
		/// Maps the three JigAssetTypes to their intents; any other value logs an error and returns
		/// null.
		/// </summary>
		public static string GeForJigAssetType(JigAssetTypes assetType)
		{
			switch (assetType)
			{
				case JigAssetTypes.sound:
					return IntentJigSound;
				case JigAssetTypes.video:
					return IntentJigVideo;
				case JigAssetTypes.jigModelTexture:
					return IntentJigModelTexture;
				default:
					Debug.LogError("unhandled JigAssetType when looking up PipelineIntent");
					return null;
			}
		}
	}

	/// <summary>
	/// Built by OnRequestGetQueuedItemFinished and OnRequestCancelModelProcessingFinished; Process
	/// is only set for a done status with files, so the file lookups below need a successful
	/// result.
	/// </summary>
	public class PipelineResult
	{
		public OfflineProcess Process;
		public string AssetFileId;
		public string LanguageTag;
		public string Error;
		public string Status;
		public DateTime DateCreated;
		public DateTime DateUpdated;

		/// <summary>
		/// Success means no error text and not aborted, so a cancelled item with an empty Error
		/// still counts as a failure.
		/// </summary>
		public bool IsSuccess => Error.IsNullOrEmpty() && Status != QueueStatus.Aborted;

		/// <summary>
		/// Returns the first file whose extension matches the intent: meme, glb, mp4, ogg, astc or
		/// mememeta. The library, thumbnail and Movo intents have no mapping and log an error,
		/// returning null.
		/// </summary>
		public File GetFirstFileForIntentType(string pipelineIntent)
		{
			switch (pipelineIntent)
			{
				case PipelineIntents.IntentJigModel:
					return Process.files.FirstOrDefault(f => f.fileExtension == "meme");
				case PipelineIntents.IntentJigModelGlb:
					return Process.files.FirstOrDefault(f => f.fileExtension == "glb");
				case PipelineIntents.IntentJigVideo:
					return Process.files.FirstOrDefault(f => f.fileExtension == "mp4");
				case PipelineIntents.IntentJigSound:
					return Process.files.FirstOrDefault(f => f.fileExtension == "ogg");
				case PipelineIntents.IntentJigModelTexture:
					return Process.files.FirstOrDefault(f => f.fileExtension == "astc");
				case PipelineIntents.IntentMemeMeta:
					return Process.files.FirstOrDefault(f => f.fileExtension == "mememeta");
				default:
					Debug.LogError("Unhandled pipeline intent type: " + pipelineIntent);
					return null;
			}
		}

		/// <summary>
		/// returns an array of urls for the assets that match the pipelineIntent
		/// </summary>
		public string[] GetUrlsForIntentType(string pipelineIntent)
		{
			// Uses the same extension mapping as GetFirstFileForIntentType but returns every
			// matching fileUrl, which can be an empty array.
			switch (pipelineIntent)
			{
				case PipelineIntents.IntentJigModel:
					return Process.files.Where(f => f.fileExtension == "meme").Select(x => x.fileUrl).ToArray();
				case PipelineIntents.IntentJigModelGlb:
					return Process.files.Where(f => f.fileExtension == "glb").Select(x => x.fileUrl).ToArray();
				case PipelineIntents.IntentJigVideo:
					return Process.files.Where(f => f.fileExtension == "mp4").Select(x => x.fileUrl).ToArray();
				case PipelineIntents.IntentJigSound:
					return Process.files.Where(f => f.fileExtension == "ogg").Select(x => x.fileUrl).ToArray();
				case PipelineIntents.IntentJigModelTexture:
					return Process.files.Where(f => f.fileExtension == "astc").Select(x => x.fileUrl).ToArray();
				case PipelineIntents.IntentMemeMeta:
					return Process.files.Where(f => f.fileExtension == "mememeta").Select(x => x.fileUrl).ToArray();
				default:
					Debug.LogError("Unhandled pipeline intent type: " + pipelineIntent);
					return null;
			}
		}
	}

	#endregion

	/// <summary>
	/// Builds the texture upload query step by step, choosing ? or &amp; each time from whether the
	/// URL already has a query. Example: no level, a 512-pixel-wide normal map, no mode, a .png and
	/// no force flag gives
	/// .../textures/file/offline?cl=4x4&amp;max-texture-width=N&amp;max-texture-height=N&amp;texture-type=normal,
	/// with N the image cap.
	/// </summary>
	public void ProcessJigTexture(byte[] textureBytes, JigTexture targetTexture,
		string compressionLevel, string compressionMode, TextureImportCallback onProcessingComplete)
	{
		var jigId = JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id;
		var httpMethod = HTTPMethods.Post;
		var url = MakeJigTextureUploadUrl();
		var paramHook = "?"; // this is needed for adding parameters optionally

		var compressionLevelParam = "";
		if (!string.IsNullOrEmpty(compressionLevel))
		{
			compressionLevelParam = "cl=" + compressionLevel;
		}
		else
		{
			// Without an explicit level only normal maps get one: 4x4 below 1024 pixels wide and
			// 6x6 from 1024 up; other texture types send no cl parameter.
			if (targetTexture.TextureType == "normal")
			{
				if (targetTexture.UnityTexture.width >= 2048)
				{
					compressionLevelParam = "cl=6x6";
				}
				else if (targetTexture.UnityTexture.width >= 1024)
				{
					compressionLevelParam = "cl=6x6";
				}
				else
				{
					compressionLevelParam = "cl=4x4";
				}
			}
        }

		paramHook = url.Contains("?") ? "&" : "?";
		if (!compressionLevelParam.IsNullOrEmpty())
		{
			url += $"{paramHook}{compressionLevelParam}";
		}

		if (!string.IsNullOrEmpty(compressionMode))
		{
			paramHook = url.Contains("?") ? "&" : "?";
			url += $"{paramHook}mode={compressionMode}";
		}
		
		paramHook = url.Contains("?") ? "&" : "?";
		int maxTextureResolution;
		var extension = Path.GetExtension(targetTexture.FileName).ToLower();
		// HEIC photos use the photo resolution cap and all other images the image cap; width and
		// height always receive the same value.
		if (extension == ".heic")
		{
			maxTextureResolution = FileImportSettings.PhotoMaxResolution;
		}
		else
		{
			maxTextureResolution = FileImportSettings.ImageMaxResolution;
		}
		url += string.Format("{0}max-texture-width={1}", paramHook, maxTextureResolution) + string.Format("&max-texture-height={0}", maxTextureResolution);
		
		// force=true is joined with & because the max-texture parameters have already opened the
		// query.
		if (this.IgnorePipelineMd5)
		{
			url += "&force=true";
		}
		
		var jigAssetTextureType = targetTexture?.TextureType;
		// _NewMainTex is renamed to diffuse only in the texture-type parameter; the texture's own
		// TextureType is unchanged.
		if (jigAssetTextureType == "_NewMainTex")
		{
			jigAssetTextureType = "diffuse";
		}

		var request =
			new HTTPRequest(new Uri(url + "&texture-type=" + jigAssetTextureType), httpMethod, delegate (HTTPRequest req, HTTPResponse res) { OnRequestProcessJigTextureFinished(req, res, targetTexture, onProcessingComplete); });
		request.AddDefaultHeaders();
		request.AddHeader("image-type", Path.GetExtension(targetTexture.FileName));
		request.UploadSettings.UploadStream =
			new Best.HTTP.Request.Upload.Forms.MultipartFormDataStream().AddStreamField("texture", new MemoryStream(textureBytes), targetTexture.FileName);
		request.UploadSettings.OnUploadProgress += OnUploadProgress;
		request.DownloadSettings.DisableCache = true;
		// 1800 seconds, i.e. 30 minutes, covers both the upload and the server response.
		request.SetTimeout(1800);
		LoadingIndicatorCanvasController.StartLoadingIndicator("ProcessingTextureIndicator", Vector3.zero, "Preparing image...\n");
		request.SendWithLog();
	}

	/// <summary>
	/// The server must return both a queue id and a texture URI, or the texture is deleted and the
	/// callback gets an error. PNG and JPEG finish in the background: the callback fires at once
	/// and polling is quiet, with failure only deleting the texture. Other formats such as HEIC
	/// wait for the pipeline, download the processed texture and then call back.
	/// </summary>
	private void OnRequestProcessJigTextureFinished(HTTPRequest originalRequest, HTTPResponse response, JigTexture targetTexture, TextureImportCallback callback)
	{
		LoadingIndicatorCanvasController.StopLoadingIndicator("ProcessingTextureIndicator");
		var errorMessage = "Something went wrong while processing your texture. Please try again or get in touch with us at support@company.example";

		if (CheckRequestValidity(originalRequest, response))
		{
			var uploadResponse = IOModels.JigAssetUploadV1OfflineResponse.FromJson(originalRequest.Response.DataAsText);
			if (uploadResponse.queueId.IsNullOrEmpty() || uploadResponse.textureURI.IsNullOrEmpty())
			{
				Debug.LogError("Jig Asset upload was unsuccessful: No queue id or uri.");
				AlertManager.ShowNativeAlert("Oops!", errorMessage);
				DataManager.JigModelData.DeleteTextureFromData(targetTexture);
				callback?.Invoke(new TextureImportResult() { Error = "No queue id or uri." });
				return;
			}

			targetTexture.Uri = uploadResponse.textureURI;
			var pipelineIntent = PipelineIntents.GeForJigAssetType(JigAssetTypes.jigModelTexture);
			var extension = Path.GetExtension(targetTexture.FileName).ToLower();
			// Background processing is decided by the original file extension only, compared in
			// lower case.
			var processInBackground = extension == ".png" || extension == ".jpg" || extension == ".jpeg";
			if (processInBackground)
			{
				callback?.Invoke(new TextureImportResult() { Texture = targetTexture });
			}

			GetQueuedItem(uploadResponse.queueId, pipelineIntent, result =>
			{
				if (result.IsSuccess)
				{
					if (!processInBackground)
					{
						LoadingIndicatorCanvasController.StartLoadingIndicator("ApplyingTexture", "Applying image...\n3/3");
						var textureUrl = result.GetFirstFileForIntentType(PipelineIntents.IntentJigModelTexture)?.fileUrl;
						DownloadTexture(textureUrl, targetTexture, false, 0, error =>
						{
							LoadingIndicatorCanvasController.StopLoadingIndicator("ApplyingTexture");
							if (error.IsNullOrEmpty())
							{
								TextureLoader.LoadJigTexture(targetTexture, null);
							}
							else
							{
								DataManager.JigModelData.DeleteTextureFromData(targetTexture);
							}

							callback?.Invoke(new TextureImportResult() { Texture = targetTexture, Error = error });
						});
					}
				}
				else
				{
					DataManager.JigModelData.DeleteTextureFromData(targetTexture);
				}
			}, processInBackground);
			return;
		}

		// Reached only when the upload request itself failed; the texture entry is removed from
		// the jig data.
		AlertManager.ShowNativeAlert("Oops!", errorMessage);
		Debug.LogError("Texture upload was unsuccessful.");
		DataManager.JigModelData.DeleteTextureFromData(targetTexture);
	}

	protected string MakeJigTextureUploadUrl()
	{
		return JigAPIUrl + "/textures/file/offline";
	}

	/// <summary>
	/// Uploads a jigs video to the Jig's remote assets so that it's converted to a playable video on other devices.
	/// </summary>
	/// <param name="jigId">The hash for the Jigs origin doc that the video will be attached to.</param>
	/// <param name="languageTag">the 5-character length BCP 47 language tag, e.g 'en-us'</param>
	/// <param name="fileBytes">The raw bytes read from the video file we are uploading.</param>
	/// <param name="fileName">The file name of the video file we are uploading.</param>
	/// <param name="callback">A callback that receives the pipeline result.</param>
	public void UploadVideoForJig(string jigId, string languageTag, byte[] fileBytes, string fileName, UploadJigAssetResultCallback callback)
	{
		UploadJigAsset(jigId, languageTag, fileBytes, fileName, JigAssetTypes.video, callback);
	}

	public void UploadSoundForJig(string jigId, string languageTag, byte[] fileBytes, string fileName, UploadJigAssetResultCallback callback)
	{
		UploadJigAsset(jigId, languageTag, fileBytes, fileName, JigAssetTypes.sound, callback);
	}

	/// <summary>
	/// The enum name becomes the multipart field, e.g. video or sound, and the indicator's cancel
	/// button aborts this request.
	/// </summary>
	private void UploadJigAsset(string jigId, string languageTag, byte[] fileBytes, string fileName, JigAssetTypes assetType,
		UploadJigAssetResultCallback callback)
	{
		var uri = MakeJigAssetUploadUploadUrl(jigId, assetType, languageTag, this.IgnorePipelineMd5);
		var method = HTTPMethods.Post;
		var streamFieldName = assetType.ToString();

		if (uri == null)
		{
			uri = "";
		}

		HTTPRequest request =
			new HTTPRequest(
				new Uri(uri),
				method,
				(httpRequest, httpResponse) => { OnRequestUploadJigAssetFinished(httpRequest, httpResponse, assetType, callback); }
			);

		request.AddDefaultHeaders();
		request.DownloadSettings.DisableCache = true;
		request.UploadSettings.UploadStream =
			new Best.HTTP.Request.Upload.Forms.MultipartFormDataStream().AddStreamField(streamFieldName, new MemoryStream(fileBytes), fileName);
		request.UploadSettings.OnUploadProgress += OnUploadProgress;
		request.SetTimeout(1800);

		LoadingIndicatorCanvasController.StartLoadingIndicator("ProcessingAssetIndicator", Vector3.zero, "Upload for processing...\n");
		LoadingIndicatorCanvasController.SetLoadingIndicatorCancelable("ProcessingAssetIndicator", true, request.Abort);
		request.SendWithLog();
	}

	/// <summary>
	/// The queue id is checked by parsing the body as a JSONObject, then the body is parsed again
	/// into the typed response. Polling results receive the asset file id and language tag from the
	/// upload response before the callback. A failed upload or a missing queue id ends without
	/// calling the callback; aborted uploads also skip the alert.
	/// </summary>
	private void OnRequestUploadJigAssetFinished(HTTPRequest originalRequest, HTTPResponse response, JigAssetTypes assetType,
		UploadJigAssetResultCallback callback)
	{
		if (CheckRequestValidity(originalRequest, response))
		{
			var hasQueueId = !JSONObject.Parse(originalRequest.Response.DataAsText).GetString("queueId").IsNullOrEmpty();
			if (hasQueueId)
			{
				var jigAssetsResponse = IOModels.JigAssetUploadV1OfflineResponse.FromJson(originalRequest.Response.DataAsText);

				if (jigAssetsResponse.queueId.IsNullOrEmpty())
				{
					Debug.LogError("Jig Asset upload was unsuccessful: No queue id.");
				}

				var pipelineIntent = PipelineIntents.GeForJigAssetType(assetType);

				GetQueuedItem(
					jigAssetsResponse.queueId, pipelineIntent, result =>
					{
						Debug.Log($"{result.Status}! {assetType} files count: " + result.Process?.files?.Count);
						result.AssetFileId = jigAssetsResponse.assetFileID;
						result.LanguageTag = jigAssetsResponse.languageTag;
						callback?.Invoke(result);
					}
				);
			}
			else
			{
				Debug.LogError("Jig Asset upload processing was unsuccessful.");
			}
		}
		else
		{
			if (originalRequest.State != HTTPRequestStates.Aborted)
			{
				QuanoRen.AlertManager.ShowNativeAlert("Oops...", $"Something went wrong while uploading your file. Please check your internet connection and try again.", null, null, null, null, true);
				Debug.LogError($"{assetType} upload was unsuccessful.");
			}
		}

		LoadingIndicatorCanvasController.StopLoadingIndicator("ProcessingAssetIndicator");
	}

	/// <summary>
	/// Uploads to the loaded jig's model endpoint and always downloads the processed result
	/// afterwards.
	/// </summary>
	public void ProcessLocalModelForJig(byte[] geometryBytes, string fileName, Action<bool> callback, ModelUploadOptimizationOptions optimizationOptions = null)
	{
		ProcessLocalModel(MakeJigModelUploadUrl(JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id),
			geometryBytes, fileName, true, callback: callback, optimizationOptions: optimizationOptions);
	}

	/// <summary>
	/// The query always starts with thumbnail=false and ends with app-version. Example: GLB export
	/// on, no force, AutoOptimize off and decimation 0.5 gives
	/// ?thumbnail=false&amp;intent=jig-model-glb&amp;skip-auto-optimization=true&amp;has-decimation=true&amp;decimation-rate=0.5&amp;app-version=V.
	/// The invariant culture keeps 0.5 from becoming 0,5 on comma-decimal locales.
	/// </summary>
	private void ProcessLocalModel(string url, byte[] geometryBytes, string fileName, bool downloadAfterProcessing, JigModel model = null, Action<bool> callback = null, ModelUploadOptimizationOptions optimizationOptions = null)
	{
		var jigId = JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id;

		var httpMethod = HTTPMethods.Post;
		var uri = url;
		uri += "?thumbnail=false";
		bool useGlbPipeline = IsGLBExportEnabledForCurrentJig;
		if (useGlbPipeline)
		{
			uri += "&intent=jig-model-glb";
		}

		if (this.IgnorePipelineMd5)
		{
			uri += "&force=true";
		}

		if (optimizationOptions != null && !optimizationOptions.AutoOptimize)
		{
			uri += "&skip-auto-optimization=true";
		}
		
		if (optimizationOptions != null && optimizationOptions.HasDecimation)
		{
			var decimationRateString = optimizationOptions.DecimationRate.ToString(NumberFormatInfo.InvariantInfo);
			uri += $"&has-decimation=true&decimation-rate={decimationRateString}";
		}

		var request =
			new HTTPRequest(
				new Uri(uri + "&app-version=" + Application.version),
				httpMethod,
				(httpRequest, httpResponse) =>
				{
					OnRequestProcessLocalModelFinished(httpRequest, httpResponse, downloadAfterProcessing, model, fileName, useGlbPipeline, callback);
				}
			);

		request.AddDefaultHeaders();
		request.DownloadSettings.DisableCache = true;
		request.UploadSettings.UploadStream = new Best.HTTP.Request.Upload.Forms.MultipartFormDataStream().AddStreamField("model", new MemoryStream(geometryBytes), fileName);
		request.UploadSettings.OnUploadProgress += OnUploadProgress;
		request.SetTimeout(1800);

		LoadingIndicatorCanvasController.StartLoadingIndicator("ProcessingModelIndicator", Vector3.zero, "Upload for processing...\n");
		LoadingIndicatorCanvasController.SetLoadingIndicatorCancelable("ProcessingModelIndicator", true, request.Abort);
		request.SendWithLog();
	}

	/// <summary>
	/// A success status with a queue id starts polling with the GLB or meme intent; the mememeta
	/// file is then fetched, and the model is downloaded even if the meta fails. With
	/// downloadAfterProcessing false nothing further happens and callback is not called; an aborted
	/// upload shows no alert and no callback.
	/// </summary>
	private void OnRequestProcessLocalModelFinished(HTTPRequest originalRequest, HTTPResponse response,
		bool downloadAfterProcessing, JigModel model, string originalFilename, bool useGlbPipeline, Action<bool> callback)
	{
		if (CheckRequestValidity(originalRequest, response))
		{
			JSONObject jsonObject = JSONObject.Parse(originalRequest.Response.DataAsText);
			var status = jsonObject.GetString("status");

			if (!status.IsNullOrEmpty() && status == "success")
			{
				var queueId = jsonObject.GetString("queueId");
				if (queueId.IsNullOrEmpty())
				{
					Debug.LogError("Jig model upload was unsuccessful: No queue id.");
					callback?.Invoke(false);
				}
				else if (downloadAfterProcessing)
				{
					LoadingIndicatorCanvasController.StartLoadingIndicator("PrepareModel", "Preparing 3D objects...");
					
					var pipelineIntent = useGlbPipeline ? PipelineIntents.IntentJigModelGlb : PipelineIntents.IntentJigModel;

					GetQueuedItem(queueId, pipelineIntent, result =>
						{
							if (result.IsSuccess)
							{
								var memeMetaUrl = result.GetFirstFileForIntentType(PipelineIntents.IntentMemeMeta)?.fileUrl;

								DownloadMetaFile(memeMetaUrl, memeMetaString =>
								{
									var memeMetaFile = JigUtilities.TryFromJson<MemeMetaResponse.MemeMetaFile>(memeMetaString);
									LoadingIndicatorCanvasController.StopLoadingIndicator("PrepareModel");
									DownloadImportedModel(result, pipelineIntent, originalFilename, memeMetaFile, callback);
									
									// The extension is lowered and stripped of its dot, e.g.
									// Part.OBJ becomes obj; obj sources do not log when the meta
									// file is missing.
									var fileExtension = Path
										.GetExtension(originalFilename)
										.ToLower()
										.TrimStart('.');
									
									if (memeMetaFile == null && fileExtension != "obj")
									{
										Debug.LogError("User tried to import a 3d file but the MemeMeta failed to download. " +
											"File type: " + fileExtension + ". " +
											"MemeMetaURL: " + memeMetaUrl);
									}
								});
							}
							else
							{
								LoadingIndicatorCanvasController.StopLoadingIndicator("PrepareModel");
								callback?.Invoke(false);
							}
						}
					);
				}
			}
			else
			{
				Debug.LogError("3D object compression was unsuccessful.");
				callback?.Invoke(false);
			}
		}
		else
		{
			if (originalRequest.State != HTTPRequestStates.Aborted)
			{
				QuanoRen.AlertManager.ShowNativeAlert("Oops...", $"Something went wrong while uploading your file. Please check your internet connection and try again.", null, null, null, null, true);
				Debug.LogError("3D object upload was unsuccessful.");
				callback?.Invoke(false);
			}
		}

		// Stopped on every path, while PrepareModel stays up until polling and the meta download
		// have finished.
		LoadingIndicatorCanvasController.StopLoadingIndicator("ProcessingModelIndicator");
	}

	/// <summary>
	/// Downloads meme meta file as a JSON string.
	/// </summary>
	/// <param name="url">A relative URL string. The url should not be appended with the base url.</param>
	/// <param name="callback">Callback called when success or failure.</param>
	public void DownloadMetaFile(string url, Action<string> callback)
	{
		// The URL is relative and prefixed with JigAPIUrl, e.g. /a/b.mememeta becomes
		// {JigAPIUrl}/a/b.mememeta; a null or empty URL calls back with null at once.
		if (string.IsNullOrEmpty(url)) { callback?.Invoke(null); return; }

		var request = new HTTPRequest(new Uri(JigAPIUrl + url), (req, resp) => { OnDownloadMetaFileFinished(req, resp, callback); });
		request.AddDefaultHeaders();
		request.SetTimeout(30);
		request.SetRetryAttempts(DEFAULT_MUE_RETRY_ATTEMPTS);
		request.SendWithLog();
	}

	/// <summary>
	/// The callback gets the body text on success; after a failure it is skipped if TryResend
	/// resends, and otherwise gets null.
	/// </summary>
	private void OnDownloadMetaFileFinished(HTTPRequest originalHttpRequest, HTTPResponse response, Action<string> callback)
	{
		if (CheckRequestValidity(originalHttpRequest, response))
		{
			callback?.Invoke(response.DataAsText);
		}
		else
		{
			if (originalHttpRequest.TryResend(response)) {
				Debug.Log("Download meta file request failed. Retrying...");
				return;
			}

			callback?.Invoke(null);
		}
	}

	/// <summary>
	/// Each call sends one poll. QueuedItemRequests keeps the per-queue timing: the entry created
	/// on the first call supplies FirstRequestTime for progress, and later calls refresh
	/// LastRequestTime to space polls. Non-quiet calls show a cancelable indicator whose cancel
	/// sends the pipeline DELETE.
	/// </summary>
	public void GetQueuedItem(string queueId, string intent, UploadJigAssetResultCallback callback, bool quiet = false)
	{
		var request = new HTTPRequest(new Uri(MakeQueueUrl(queueId)), (req, resp) => { OnRequestGetQueuedItemFinished(req, resp, queueId, intent, quiet, callback); });
		request.AddDefaultHeaders();
		request.AddHeader("Accept-Encoding", "gzip");
		request.DownloadSettings.DisableCache = true;
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);

		if (!QueuedItemRequests.ContainsKey(queueId))
		{
			QueuedItemRequests.Add(queueId, new QueuedItemRequest(queueId));
		}
		else
		{
			QueuedItemRequests[queueId].LastRequestTime = DateTime.Now;
		}

		var message = "";
		switch (intent)
		{
			case PipelineIntents.IntentJigModel:
			case PipelineIntents.IntentJigModelGlb:
				message = "Compressing 3D objects...\n";
				break;
			case PipelineIntents.IntentJigVideo:
				message = "Compressing video...\n";
				break;
			case PipelineIntents.IntentJigSound:
				message = "Compressing sound...\n";
				break;
			case PipelineIntents.IntentJigModelTexture:
				message = "Compressing image...\n";
				break;
			case PipelineIntents.IntentMovoUpload:
				message = "Uploading MOVO...\n";
				break;
			default:
				Debug.LogError("Unhandled pipeline intent type: " + intent);
				message = "Compressing asset...\n";
				break;
		}

		if (!quiet)
		{
			LoadingIndicatorCanvasController.StartLoadingIndicator("GetQueuedItemIndicator", Vector3.zero, message);
			LoadingIndicatorCanvasController.SetLoadingIndicatorCancelable("GetQueuedItemIndicator", true, () => { CancelPipelineProcessing(queueId, callback); });
		}

		request.SendWithLog();
	}

	/// <summary>
	/// Aborted returns the status without touching the timing entry or indicator; Done or Failed
	/// removes the entry and ends; InProcess, Completed and Queued update progress and schedule
	/// another poll; any other status, or a failed request, reports an error, removes the entry and
	/// alerts.
	/// </summary>
	public void OnRequestGetQueuedItemFinished(HTTPRequest request, HTTPResponse response, string queueId, string intent, bool quiet, UploadJigAssetResultCallback callback)
	{
		if (CheckRequestValidity(request, response))
		{
			var resultText = request.Response.DataAsText;
			var status = JsonUtility.FromJson<OfflineProcess>(resultText);

			var statusString = status.status;

			if (statusString == QueueStatus.Aborted)
			{
				callback?.Invoke(new PipelineResult()
				{
					Status = statusString
				});
				return;
			}

			if (statusString == QueueStatus.Done || statusString == QueueStatus.Failed)
			{
				QueuedItemRequests.Remove(queueId);

				if (statusString == QueueStatus.Done)
				{
					// A done item with no files is reported as an error with an alert, just like a
					// failed item.
					if (status.files == null || !status.files.Any())
					{
						var errorMessage = "Processing failed: " + intent + " url is null or no file found for selected extension.\nResponse:\n" + resultText;
						Debug.LogError(errorMessage);

						LoadingIndicatorCanvasController.StopLoadingIndicator("GetQueuedItemIndicator");
						AlertManager.ShowNativeAlert("Oops...", Errors.GenericAssetImportErrorString(intent), null, null, null, null, true);

						callback?.Invoke(new PipelineResult()
						{
							Status = statusString,
							Error = errorMessage
						});

						return;
					}


					// TryParse sets the out value to DateTime.MinValue when parsing fails, which
					// is the value UploadMovoJig checks for.
					var dateCreatedOutMin = DateTime.MinValue;
					DateTime.TryParse(status.dateCreated, out dateCreatedOutMin);

					var dateUpdatedOutMin = DateTime.MinValue;
					DateTime.TryParse(status.dateCreated, out dateUpdatedOutMin);

					callback?.Invoke(new PipelineResult()
					{
						Status = statusString,
						Process = status,
						DateCreated = dateCreatedOutMin,
						DateUpdated = dateUpdatedOutMin,
					});
				}
				else if (statusString == QueueStatus.Failed)
				{
					var errorMessage = status.errorMessage;
					var pipelineError = new PipelineError(errorMessage);
					// The log tag combines the intent and the PipelineError code, e.g.
					// pipeline-processing-failed:jig-video:CODE, so errors group by asset type and
					// cause.
					JLogger.LogError(JigErrorType.PipelineProcessing, "Processing failed: " + errorMessage + "\nResponse:\n" + resultText, null, "pipeline-processing-failed:" + intent + ":" + pipelineError.ErrorCode);
					var assetTypeErrorString = Errors.GenericAssetImportErrorString(intent);
					AlertManager.ShowNativeAlert("Oops...", assetTypeErrorString, null, null, null, null, true);

					callback?.Invoke(new PipelineResult()
					{
						Status = statusString,
						Error = errorMessage
					});
				}

				LoadingIndicatorCanvasController.StopLoadingIndicator("GetQueuedItemIndicator");

				return;
			}

			if (statusString == QueueStatus.InProcess || statusString == QueueStatus.Completed || statusString == QueueStatus.Queued)
			{
				// Progress is the time since the first poll divided by the server's estimate,
				// capped at 99 so it never shows 100 before done. Example: 30 seconds elapsed with
				// an estimate of 120 gives 25%; 150 seconds gives 125, shown as 99.
				var totalEstimate = status.GetTotalEstimate();

				if (totalEstimate > 0)
				{
					var timeElapsedSinceFirstRequest = (DateTime.Now - QueuedItemRequests[queueId].FirstRequestTime);
					double timeElapsedSinceFirstRequest1 = timeElapsedSinceFirstRequest.TotalSeconds;
					var estimatedProgressInSeconds1 = timeElapsedSinceFirstRequest1;

					int progress = (int) ((100.0 * estimatedProgressInSeconds1) / totalEstimate);

					if (progress > 99)
					{
						progress = 99;
					}

					if (progress > 0)
					{
						var loadingIndicator = LoadingIndicatorCanvasController.GetLoadingIndicator("GetQueuedItemIndicator");
						loadingIndicator
							?.SetProgressText(progress.ToString() + "%");
					}
				}

				// Poll again after given time
				var timeElapsedSinceLastRequest =  (DateTime.Now - QueuedItemRequests[queueId].LastRequestTime);
				var timeElapsedSinceLastRequest1 = timeElapsedSinceLastRequest.TotalSeconds;
				// Polls are spaced at least one second from the last request: if more than a
				// second has passed it polls at once, otherwise it waits the remainder, e.g. 0.3
				// seconds since the last poll waits 0.7. Only the delayed path checks the cancel
				// list.
				if (timeElapsedSinceLastRequest1 > 1.0)
				{
					GetQueuedItem(queueId, intent, callback, quiet);
				}
				else
				{
					if (ServerLogSettings.LogNormal)
					{
						Debug.Log("Polling - " + statusString);
					}

					float interval = (float) (1.0 - timeElapsedSinceLastRequest1);

					StartCoroutine(JigUtilities.CallAfterDelay(
						interval,
						() =>
						{
							if (!_cancelledPipelineQueues.Contains(queueId))
							{
								GetQueuedItem(queueId, intent, callback, quiet);
							}
						}));
				}

				return;
			}

			// Any status outside the known set ends polling with an Undefined status and a generic
			// alert that names no asset type.
			var errorMessage1 = "Invalid status for queued item.\nResponse:\n" + resultText;

			callback?.Invoke(new PipelineResult()
			{
				Status = QueueStatus.Undefined,
				Error = errorMessage1
			});

			QueuedItemRequests.Remove(queueId);

			Debug.LogError(errorMessage1);
			LoadingIndicatorCanvasController.StopLoadingIndicator("GetQueuedItemIndicator");
			AlertManager.ShowNativeAlert("Oops...", Errors.GenericAssetImportErrorString(""), null, null, null, null, true);
			return;
		}

		// A failed poll request sets no status, so IsSuccess is false because of the Error text.
		callback?.Invoke(new PipelineResult()
		{
			Error = "Pipeline queue request failed"
		});

		QueuedItemRequests.Remove(queueId);
		LoadingIndicatorCanvasController.StopLoadingIndicator("GetQueuedItemIndicator");
		AlertManager.ShowNativeAlert("Oops...", Errors.GenericAssetImportErrorString(""), null, null, null, null, true);
	}
	
	/// <summary>
	/// The queue id joins the cancel list right after the DELETE is sent, so a pending delayed poll
	/// stops; both indicators close without waiting for the server.
	/// </summary>
	public void CancelPipelineProcessing(string queueId, UploadJigAssetResultCallback callback)
	{
		HTTPRequest request = new HTTPRequest(
			new Uri(PipelineUrl + "/" + queueId),
			HTTPMethods.Delete,
			delegate(HTTPRequest req, HTTPResponse res) { OnRequestCancelModelProcessingFinished(req, res, queueId, callback); });

		request.AddDefaultHeaders();
		request.DownloadSettings.DisableCache = true;
		request.SetTimeout(30);
		request.SendWithLog();

		_cancelledPipelineQueues.Add(queueId);

		LoadingIndicatorCanvasController.StopLoadingIndicator("LoadModelIndicator");
		LoadingIndicatorCanvasController.StopLoadingIndicator("GetQueuedItemIndicator");
	}

	/// <summary>
	/// The callback always receives an Aborted result, even if the DELETE failed; the queue id then
	/// leaves the cancel list.
	/// </summary>
	private void OnRequestCancelModelProcessingFinished(HTTPRequest request, HTTPResponse response, string queueId, UploadJigAssetResultCallback callback)
	{
		if (!CheckRequestValidity(request, response) && _cancelledPipelineQueues.Contains(queueId))
		{
			Debug.LogError("Couldn't cancel model processing for queueID: " + queueId);
		}

		callback?.Invoke(new PipelineResult()
		{
			Status = QueueStatus.Aborted
		});

		if (_cancelledPipelineQueues.Contains(queueId))
		{
			_cancelledPipelineQueues.Remove(queueId);
		}
	}

    /// <summary>
    /// Downloads the first file for the intent after prefixing the API host; a missing file, URL or
    /// name only logs an error and returns. With ForceObj on and a non-GLB intent the extension
    /// becomes .obj, e.g. .../model.meme becomes .../model.obj. The 240 second timeout and progress
    /// handler cover large models.
    /// </summary>
    public void DownloadImportedModel(
	    PipelineResult pipelineResult,
	    string pipelineIntent,
	    string fileName,
	    MemeMetaResponse.MemeMetaFile memeMetaFile,
	    Action<bool> callback = null)
    {
	    var pipelineFileResponse = pipelineResult?.GetFirstFileForIntentType(pipelineIntent);
	    if (pipelineFileResponse == null)
	    {
		    Debug.LogError("Pipeline response file was null");
		    return;
	    }

	    var modelUrl = pipelineFileResponse.fileUrl;
	    if (modelUrl.IsNullOrEmpty())
	    {
		    Debug.LogError("Model url is null or empty");
		    return;
	    }

	    if (fileName.IsNullOrEmpty())
	    {
		    Debug.LogError("Model name is null or empty");
		    return;
	    }

	    modelUrl = AppendAPIHostToUrl(modelUrl);

	    //patch it to download the obj for now please.
	    if (pipelineIntent != PipelineIntents.IntentJigModelGlb && ServerManager.Instance.ForceObj)
	    {
		    modelUrl = Path.ChangeExtension(modelUrl, ".obj");
	    }

	    HTTPRequest request =
		    new HTTPRequest(new Uri(modelUrl),
			    delegate (HTTPRequest httpRequest, HTTPResponse httpResponse)
			    {
				    OnRequestLoadImportedModelFinished(httpRequest,
					    httpResponse,
					    pipelineResult,
					    pipelineFileResponse,
					    fileName,
					    memeMetaFile,
					    pipelineIntent,
					    callback);
			    });

	    request.AddDefaultHeaders();
	    request.AddHeader("Accept-Encoding", "gzip");
	    request.DownloadSettings.OnDownloadProgress += OnDownloadProgress;
	    request.SetTimeout(240);
	    LoadingIndicatorCanvasController.StartLoadingIndicator("LoadModelIndicator", Vector3.zero, "Loading 3D objects...");
	    request.SendWithLog();
    }

    /// <summary>
    /// The JigModel is found by a UID derived from the original file name; if it is gone the import
    /// is skipped. Format is GLB for the GLB intent; otherwise an .obj URL means Obj, anything else
    /// Draco, and non-GLB models are marked flipped. ImportModel runs as a coroutine and receives
    /// the callback.
    /// </summary>
    void OnRequestLoadImportedModelFinished(
	    HTTPRequest request,
	    HTTPResponse response,
	    PipelineResult pipelineResult,
	    File pipelineFileResponse,
	    string fileName,
	    MemeMetaResponse.MemeMetaFile memeMetaFile,
	    string pipelineIntent,
	    Action<bool> callback = null)
    {
		var isGLB = pipelineIntent == PipelineIntents.IntentJigModelGlb;

	    if (CheckRequestValidity(request, response))
	    {
		    string url          = ((Uri) request.Uri).ToString();
		    var    jigModel     = JigSingleton<DataManager>.Instance.JigData.JigModelData.Model(GameManager.ModelLoader.GetModelUIDFromFileName(fileName));
		    
		    //Lets be safe and early out if the Jig is get saved, i.e we leave the model.
		    if (jigModel == null)
		    {
			    var logTag = isGLB ? "GLB" : "Model";
			    Debug.LogWarning($"[{nameof(ServerIOWorkshop)}] {logTag} download completed but its jig model is gone (jig closed/unloaded mid-download). Skipping import.");
			    callback?.Invoke(false);
			    LoadingIndicatorCanvasController.StopLoadingIndicator("LoadModelIndicator");
			    return;
		    }
		    
			jigModel.TrySetMemeMetaFile(memeMetaFile);
		    jigModel.Md5 = pipelineFileResponse.md5;
			jigModel.OriginalFileSizeInBytes = pipelineResult.Process.originalFileSizeInBytes;
			jigModel.Bytes = request.Response.Data;

		    if (isGLB)
		    {
				jigModel.Format = ModelFileFormat.GLB;
		    }
		    else
		    {
			    // Determine which model format we've received from the pipeline processing
			    if (Path.GetExtension(url).ToLower() == ".obj")
			    {
				    // The stored URI is turned back to the .meme name, while the bytes are the
				    // .obj download.
				    url = url.Replace(".obj", ".meme");
				    jigModel.Format = ModelFileFormat.Obj;
			    }
			    else
			    {
				    jigModel.Format = ModelFileFormat.Draco;
			    }

				jigModel.IsFlipped = true;
		    }

		    jigModel.Uri = url;
		    StartCoroutine(GameManager.ModelLoader.ImportModel(jigModel, false, true, null, callback));

			// This merely allows us to garbage collect the memory allocated due to the request.
			// We now effectively have the raw bytes in 2 places, JigModel, and the Draco/GLB.
			request.Response = null;
	    }
		else
		{
			QuanoRen.AlertManager.ShowGenericConnectionAlert("Oops!", false);
			callback?.Invoke(false);
		}

        //Only stop the loader, don't reset it as we don't know if other models are there or not.
        LoadingIndicatorCanvasController.StopLoadingIndicator("LoadModelIndicator");
    }

	#region Billing
	/// <summary>
	/// Requests a checkout session with the pricing set, tier and interval and passes its
	/// CheckoutURL to OpenUrlWrapper.OpenUrl; the callback gets an empty string or an error
	/// message.
	/// </summary>
	public void CheckoutToStripe(string pricingSet = "", string tier = "", string interval = "", Action<string> callback = null)
	{
		var req = new HTTPRequest(new Uri(MakeNewStripeCheckoutUrl(pricingSet, tier, interval)), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response) { OnRequestCheckoutToStripeFinished(request, response, callback); });
		req.AddDefaultHeaders();
		req.AddHeader("Content-Type", "application/json");
		req.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		req.DownloadSettings.DisableCache = true;
		req.SendWithLog();
	}

	private void OnRequestCheckoutToStripeFinished(HTTPRequest req, HTTPResponse res, Action<string> callback = null)
	{
		string error = "";

		if (CheckRequestValidity(req, res))
		{
			var url = JSONObject.Parse(res.DataAsText).GetString("CheckoutURL");
			OpenUrlWrapper.OpenUrl(url);
		}
		else
		{
			error = "We couldn't connect you to Stripe. Please try again.";
		}

		callback?.Invoke(error);
	}
	#endregion

	/// <summary>
	/// The pricing, feature and fileformats sections must all be present before any of them is
	/// copied into AccountManager. The callback still receives the parsed config when a section is
	/// missing, paired with the parse error.
	/// </summary>
	public void GetDynaConfig(Action<DynaConfig, string> callback = null)
	{
		HTTPRequest request = new HTTPRequest(new Uri(ConfigsUrl), HTTPMethods.Get, delegate(HTTPRequest req, HTTPResponse res)
		{
			var error = "";
			DynaConfig dynaConfig = null;

			if (CheckRequestValidity(req, res))
			{
				dynaConfig = JigUtilities.TryFromJson<DynaConfig>(res.DataAsText);

				if (dynaConfig == null || dynaConfig.pricing == null || dynaConfig.feature == null || dynaConfig.fileformats == null)
				{
					error = "Couldn't parse the server response";
				}
				else if (AccountManager.Instance != null)
				{
					AccountManager.Instance.PricingConfig = dynaConfig.pricing;
					AccountManager.Instance.FeatureConfig = dynaConfig.feature;
					AccountManager.Instance.FileFormatConfig = dynaConfig.fileformats;
				}
			}
			else
			{
				error = "Couldn't retrieve the public dynaconf settings.";
			}

			// note if error string is empty, then this log wont occur
			if (!error.IsNullOrEmpty())
			{
				Debug.LogError(error);
			}

			callback?.Invoke(dynaConfig, error);
		});

		request.AddDefaultHeaders();
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		request.DownloadSettings.DisableCache = true;
		request.SendWithLog();
	}

	/// <summary>
	/// Needs AccountManager, a current tenant and a token, otherwise reports -1 with an error. The
	/// subscription's MaxJigsCountPer picks the tenant-wide or per-user count URL, and the count is
	/// -1 whenever parsing or the request fails.
	/// </summary>
	public void RequestJigCount(ServerResponseCallback<int> callback)
	{
		if (AccountManager.Instance == null || AccountManager.Instance.CurrentTenant == null || AccountManager.Instance.Token == null)
		{
			string error = "Couldn't request Jig count because the AccountManager wasn't set.";
			Debug.LogError(error);
			callback?.Invoke(-1, error);
			return;
		}

		// Call based on Tenant's MaxJigsCountPer
		string url = "";

		if (Tenant.GetMaxJigsCountPer(AccountManager.Instance.CurrentTenant.Subscription.MaxJigsCountPer) == MaxJigsCountPer.TENANT)
        {
			url = TenantJigCountTotalUrl;
        }
		else if (Tenant.GetMaxJigsCountPer(AccountManager.Instance.CurrentTenant.Subscription.MaxJigsCountPer) == MaxJigsCountPer.TENANT_USER)
		{
			url = TenantUserJigCountTotalUrl;
		}

		var request = new HTTPRequest(new Uri(url), HTTPMethods.Get, delegate(HTTPRequest req, HTTPResponse res)
		{
			int count = -1;
			string err = string.Empty;

			if (CheckRequestValidity(req, res))
			{
				var countResponse = JigUtilities.TryFromJson<CountOpResponse>(res.DataAsText);
				if (countResponse != null && countResponse.Data != null)
				{
					count = countResponse.Data.Count;
				}
				else
				{
					err = "Couldnt parse the server response";
				}
			}
			else
			{
				var error = "Error code " + res?.StatusCode + ": " + res?.Message + "\nMessage: " + res?.DataAsText + "\nState: " + req.State + "\n";
				err = error;
			}

			callback?.Invoke(count, err);
		});

		request.AddDefaultHeaders();
		request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		request.DownloadSettings.DisableCache = true;
		request.SendWithLog();
	}

	#region Multi-User Editing

	/// <summary>
	/// On 400 the body is read as jig metadata; if the jig is no longer locked by anyone, the user
	/// is told it is editable instead of seeing the error. The retry button calls this method again
	/// with the same arguments.
	/// </summary>
	public void NotifyMUELockOwner(JigMetaData jig, string nameOfLockOwner)
    {
		var url = MakeNotifyLockUrl(jig.Id);
		var req = new HTTPRequest(new Uri(url), HTTPMethods.Put, delegate(HTTPRequest request, HTTPResponse response)
		{
			if (CheckRequestValidity(request, response))
			{
				var popup = UIManager.Instance.PopupMedia;
				popup.Configure("Email sent", $"<b>{nameOfLockOwner}</b> has been notified that you are trying to edit the Jig '{jig.ProjectName}'.", PopupType.Success, false, "Don't show this again", true);
				popup.Show(PopupButton.Primary("Close", () => { }, true));
				JigAnalytics.LogMUENotificationSent();
			}
			else
			{
				if (response != null && response.StatusCode == 400) // in the case of someone saving before the MUE call
				{
					var theJig = JigUtilities.TryFromJson<JigMetaData>(response.DataAsText);
					if (theJig != null && !theJig.UserActivity.IsLockedBySomeone())
					{
						var popup = UIManager.Instance.PopupMedia;
						popup.Configure("Jig is now editable", "You can now edit this Jig.", PopupType.Success, false, "Don't show this again", true);
						popup.Show(PopupButton.Primary("Ok", () => { }, true));
						return;
					}
				}
				
				var errorPopup = UIManager.Instance.PopupMedia;
				errorPopup.Configure("Something went wrong", $"We couldn't notify {nameOfLockOwner}, please try again.", PopupType.Error, false, "Don't show this again", true);
				errorPopup.Show(PopupButton.Primary("Try again", () => { NotifyMUELockOwner(jig, nameOfLockOwner); }, true),
					PopupButton.Cancel("Cancel"));
			}
		});
		req.AddDefaultHeaders();
		req.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
		req.DownloadSettings.DisableCache = true;
		req.SendWithLog();
    }

    /// <summary>
    /// Requests the editing lock with the default timeout and retries; onComplete gets the server's
    /// metadata and whether the lock was granted.
    /// </summary>
    public void RequestMUELock(string jigId, Action<JigMetaData, bool> onComplete = null)
    {
		RequestMultiUserEditingLock(jigId, MultiUserEditingRequestType.REQUEST, onComplete);
    }

    /// <summary>
    /// An empty id, or with onlyIfJigNotLoaded an id matching the loaded jig, reports null and
    /// false without sending a request, so the lock of the jig the user has open is kept.
    /// </summary>
    public void ReleaseMUELock(string jigId, Action<JigMetaData, bool> onComplete = null, bool onlyIfJigNotLoaded = false, int timeoutSeconds = DEFAULT_MUE_TIMEOUT_SECONDS, int retryAttempts = DEFAULT_MUE_RETRY_ATTEMPTS)
    {
	    if (jigId.IsNullOrEmpty())
	    {
		    onComplete?.Invoke(null, false);
		    return;
	    }

	    if (onlyIfJigNotLoaded)
	    {
		    if (jigId == DataManager.JigMetaData?.Id)
		    {
			    onComplete?.Invoke(null, false);
			    return;
		    }
	    }

		RequestMultiUserEditingLock(jigId, MultiUserEditingRequestType.RELEASE, onComplete, timeoutSeconds, retryAttempts);
    }
    
    /// <summary>
    /// Releases MUE lock with shorter timeout and no retries for quit behavior.
    /// </summary>
    public void ReleaseMUELockOnQuit(string jigId, Action<JigMetaData, bool> onComplete = null)
    {
	    // Uses 5 seconds and 1 retry attempt instead of the defaults of 40 and 3, so quitting is
	    // not held up by a slow release.
	    ReleaseMUELock(jigId, onComplete, onlyIfJigNotLoaded: false, QUIT_RELEASE_LOCK_TIMEOUT_SECONDS, QUIT_RELEASE_LOCK_RETRY_ATTEMPTS);
    }

    public void RefreshMUELock(string jigId, Action<JigMetaData, bool> onComplete = null)
    {
		RequestMultiUserEditingLock(jigId, MultiUserEditingRequestType.REFRESH, onComplete);
    }

    /// <summary>
    /// Selects the request: REQUEST POSTs action=lock, while RELEASE and REFRESH PUT release-lock
    /// and refresh-lock-expiry.
    /// </summary>
    public enum MultiUserEditingRequestType {
	    REQUEST,
	    RELEASE,
	    REFRESH
    }

    private void RequestMultiUserEditingLock(string jigId, MultiUserEditingRequestType requestType, Action<JigMetaData, bool> onComplete = null, int timeoutSeconds = DEFAULT_MUE_TIMEOUT_SECONDS, int retryAttempts = DEFAULT_MUE_RETRY_ATTEMPTS)
    {
	    var url = "";
	    var httpMethod = HTTPMethods.Post;

	    switch (requestType) {
			case MultiUserEditingRequestType.REQUEST:
				httpMethod = HTTPMethods.Post;
				url = MakeRequestLockUrl(jigId);
				break;
			case MultiUserEditingRequestType.RELEASE:
				httpMethod = HTTPMethods.Put;
				url = MakeReleaseLockUrl(jigId);
				break;
			case MultiUserEditingRequestType.REFRESH:
				httpMethod = HTTPMethods.Put;
				url = MakeRefreshLockUrl(jigId);
				break;
	    }

	    var req = new HTTPRequest(new Uri(url), httpMethod, delegate(HTTPRequest request, HTTPResponse response)
	    {
		    OnRequestMultiUserEditingLockFinished(requestType, request, response, onComplete);
	    });
	    req.AddDefaultHeaders();
	    req.SetTimeout(timeoutSeconds);
	    req.DownloadSettings.DisableCache = true;
		req.SetRetryAttempts(retryAttempts);
	    req.SendWithLog();
    }

    /// <summary>
    /// Success parses the returned metadata, copies its UserActivity into the loaded jig when the
    /// ids match, and reports true. On failure: no response reports null and false; a resent
    /// request returns; 423 or 400 bodies are parsed as metadata for the cases below.
    /// </summary>
    private void OnRequestMultiUserEditingLockFinished(MultiUserEditingRequestType requestType, HTTPRequest req, HTTPResponse res, Action<JigMetaData, bool> onComplete)
    {
	    JigMetaData currentJigMetaData = null;
	    if (CheckRequestValidity(req, res))
	    {
		    currentJigMetaData = JigUtilities.TryFromJson<JigMetaData>(res.DataAsText);

		    if (DataManager.Instance.JigIdMatches(currentJigMetaData?.Id))
		    {
			    JigSingleton<DataManager>.Instance.JigData.JigMetaData.UserActivity = currentJigMetaData.UserActivity;
		    }

			onComplete?.Invoke(currentJigMetaData, true);
	    }
	    else
	    {
		    if (res == null)
		    {
			    onComplete?.Invoke(null, false);
			    return;
		    }

		    if (req.TryResend(res)) {
				return;
			}

		    if (res.StatusCode == 423 || res.StatusCode == 400)
		    {
			    currentJigMetaData = JigUtilities.TryFromJson<JigMetaData>(res.DataAsText);
		    }

			// If the request returned acceptable values, invoke onComplete and then return. Otherwise we fall out of this switch statement and wrap up in a generic way below
			switch (requestType) {
				case MultiUserEditingRequestType.REQUEST:
					break;
			    case MultiUserEditingRequestType.RELEASE:
				    // A release counts as settled when the server answers 423 or the jig is no
				    // longer locked, and the caller gets false without the popup.
				    if (res.StatusCode == 423 || (currentJigMetaData != null && !currentJigMetaData.UserActivity.IsLockedBySomeone()))
				    {
					    // so we can keep trying if needed
						onComplete?.Invoke(currentJigMetaData, false);
					    return;
				    }
				    break;
			    case MultiUserEditingRequestType.REFRESH:
				    // A refresh that finds the jig unlocked reports false and at once requests a
				    // new lock with the same onComplete, so that callback can run twice: first
				    // false, then with the lock result.
				    if (currentJigMetaData != null && !currentJigMetaData.UserActivity.IsLockedBySomeone()) // resync occurring
				    {
					    onComplete?.Invoke(currentJigMetaData, false);
					    JigSingleton<ServerManager>.Instance.RequestMUELock(currentJigMetaData.Id, onComplete);
					    return;
				    }
				    break;
		    }
		    
	        // Every other failure, including any failed REQUEST, reports false and shows the
	        // multi-user editing popup with the parsed metadata, which may be null.
	        onComplete?.Invoke(currentJigMetaData, false);
	        
	        UIController.Instance.ShowMultiUserEditingPopup(currentJigMetaData);
	    }
    }

	#endregion
	
	#region AI Narration
	
    /// <summary>
    /// Requests an AI narration based on the provided request data.
    /// </summary>
    public void RequestAINarration(string text, Action<bool, NarrationV1Response> onComplete)
    {
	    // Uses the loaded jig's id and Newtonsoft serialization for the body; caching stays
	    // enabled here, unlike most requests in this class, and the default retry count applies.
	    var jigId = DataManager.JigMetaData.Id;
	    var url = JigAPIUrl + "/narration/v1";
	    var method = HTTPMethods.Post;
	    var data = JsonConvert.SerializeObject(NarrationV1Request.CreateStandardNarrationRequest(text, jigId));
	    
	    var request = new HTTPRequest(new Uri(url), method, delegate (HTTPRequest req, HTTPResponse res)
	    {
		    OnAINarrationFinished(req, res, onComplete);
	    });
		
	    request.AddRawData(data);
	    request.AddDefaultHeaders();
	    request.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
	    request.DownloadSettings.DisableCache = false;
	    request.SetRetryAttempts(DEFAULT_MUE_RETRY_ATTEMPTS);
	    request.SendWithLog();
    }

    /// <summary>
    /// Success passes the parsed response, which may be null if parsing fails; without a response
    /// it reports false, a resent request returns, and other failures report false with null.
    /// </summary>
    private void OnAINarrationFinished(HTTPRequest req, HTTPResponse res, Action<bool, NarrationV1Response> onComplete)
    {
	    if (CheckRequestValidity(req, res))
	    {
		    var narrationV1Response = JigUtilities.TryFromJson<NarrationV1Response>(res.DataAsText);
		    onComplete?.Invoke(true, narrationV1Response);
	    }
	    else
	    {
		    if (res == null)
		    {
			    onComplete?.Invoke(false, null);
			    return;
		    }

		    if (req.TryResend(res)) {
			    return;
		    }

		    onComplete?.Invoke(false, null);
	    }
    }
    
    #endregion
    
    #region IO & Url Helpers

    /// <summary>
    /// Public entries use the shared library path by id; all others use the tenant entry path, e.g.
    /// tenant 4 and entry 17 give .../tenants/v1/4/library/v1/17.
    /// </summary>
    protected string MakeLibraryEntryUrl(LibraryEntry<LibraryModel> entry)
	{
		if (entry.Visibility == "public")
		{
			return LibraryUrl + "/" + entry.Id;
		}
		else
		{
			return GetTenantLibraryEntryUrl(entry.TenantId, entry.Id);
		}
	}

	protected string MakeLibraryModelThumbnailUploadUrl(int tenantId, int libraryEntryId)
	{
		return GetTenantLibraryEntryUrl(tenantId, libraryEntryId) + "/thumbnail";
	}

	protected string MakeJigModelUploadUrl(string jigId)
	{
		return UserJigListUrlV1 + $"/" + jigId + "/models/offline";
	}
	
	protected string MakeQueueUrl(string queueId)
	{
		return QueueUrl + "/" + queueId;
	}

	protected string MakeJigModelUrl(string fileName, string jigId)
	{
		return JigListUrlV1 + "/" + jigId + "/models/" + fileName;
	}

	/// <summary>
	/// Example: jig abc, video, en-us and no force give
	/// /me/jigs/v2/abc/videos/v1/upload/v1/offline?force=false&amp;languageTag=en-us; the format
	/// string pluralizes the enum name.
	/// </summary>
	protected string MakeJigAssetUploadUploadUrl(string jigId, JigAssetTypes assetType, string languageTag, bool ignoreMd5Checks)
	{
		//"me/jigs/v2/:jigsId/:jigAssetTypes/v1/upload/v1/offline"
		var jigAssetOfflinePath = string.Format("/me/jigs/v2/{0}/{1}s/v1/upload/v1/offline?force={2}", jigId, assetType, ignoreMd5Checks.ToString().ToLower());
		var url = JigAPIUrl + jigAssetOfflinePath;

		if (!languageTag.IsNullOrEmpty())
		{
			url += $"&languageTag={languageTag}";
		}

		return url;
	}
	
	/// <summary>
	/// Replaces every /old/ segment including its slashes, so the old id is not matched inside a
	/// longer segment; a null url returns null.
	/// </summary>
	protected string ModifyUrlTrunk(string url, string oldString, string newString)
	{
		return url?.Replace($"/{oldString}/", $"/{newString}/");
	}

	/// <summary>
	/// Rewrites each video language URI through ReplaceJigHashInAssetUrl, which finds the old id by
	/// pattern rather than by the stored OriginalId.
	/// </summary>
	protected void UpdateVideoAssetsUrl(string jigHash)
	{
		foreach (var jigAsset in JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos)
		{
			foreach (var langURI in jigAsset.LangURIs)
			{
				var asset = ReplaceJigHashInAssetUrl(langURI.Uri, jigHash);
				langURI.Uri = asset;
			}
		}
	}

	protected void UpdateSoundAssetsUrl(string jigHash)
	{
		foreach (var jigAsset in JigSingleton<DataManager>.Instance.JigData.JigAssets.Sounds)
		{
			foreach (var langURI in jigAsset.LangURIs)
			{
				var asset = ReplaceJigHashInAssetUrl(langURI.Uri, jigHash);
				langURI.Uri = asset;
			}
		}
	}

    /// <summary>
    /// Asset URLs are location dependent, their location changes depending on the Jigs id.
    /// This method ensures that the assets are found where they need to be for this Jig.
	/// Currently uses a Regex to find the hash of the Jig, then replaces it.
    /// </summary>
	protected string ReplaceJigHashInAssetUrl(string url, string newHash)
	{
		if (url.IsNullOrEmpty() || newHash.IsNullOrEmpty()) { Debug.LogError("Couldn't replace hash in video url. Url or new hash is blank. Using original Url."); return url; }

		// Catches the 8-character Jig hash that sits between two slashes in the asset URL path.
		var oldHash = Regex.Match(url, "\\/[a-zA-Z0-9]{8}\\/")?.Value;

		// The first segment of exactly eight letters or digits between slashes is taken as the old
		// id and every occurrence of it is replaced, e.g. /assets/abc12345/v.mp4 with xyz98765
		// gives /assets/xyz98765/v.mp4.
		if (oldHash.IsNullOrEmpty()) { Debug.LogError("Couldn't find hash in video url. Using original url."); return url; }
		return url.Replace(oldHash, "/" + newHash + "/");
	}

    #endregion IO & Url Helpers

    /// <summary>
    /// The name is sanitized for JSON and then URL-escaped; success needs a valid response with
    /// status 201, after which the parsed copy metadata and the response message go to the
    /// callback. Any other outcome passes null and a status and message text.
    /// </summary>
    public void SaveCopyOfJig(string jigId, string jigCopyName, ServerResponseCallback<CopyJigMetaDataResponse> onCompletionCallback)
    {
	    if (!string.IsNullOrEmpty(jigCopyName))
	    {
		    jigCopyName = jigCopyName.SanitizeForJson();
	    }
	    
	    var req = new HTTPRequest(new Uri(MakeCopyJigUrl(jigId, jigCopyName)), HTTPMethods.Post,
		(request, response) =>
		{
			if (CheckRequestValidity(request, response) && request.Response.StatusCode == 201)
			{
				var json = JigUtilities.TryFromJson<CopyJigMetaDataResponse>(response.DataAsText);
				onCompletionCallback?.Invoke(json, response.Message);
			}
			else
			{
				var err = $"Error Code: {request.Response?.StatusCode} \nMessage: {request.Response?.Message}";
				onCompletionCallback?.Invoke(null, err);
			}
		});
	    req.AddDefaultHeaders();
	    req.SetTimeout(DEFAULT_MUE_TIMEOUT_SECONDS);
	    req.DownloadSettings.DisableCache = true;
	    req.SendWithLog();
    }
}
