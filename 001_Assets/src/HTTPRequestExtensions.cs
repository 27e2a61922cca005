using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Best.HTTP;
using UnityEngine.Assertions;

public static class HTTPRequestExtensions
{
    /// <summary>
    /// Adds the most common headers all of our requests uses
    /// </summary>
    public static HTTPRequest AddDefaultHeaders(this HTTPRequest request, bool addPasswordToken = false)
    {
        return request.AddDefaultHeaders(AccountManager.Instance.CurrentTenantId, addPasswordToken);
    }
    
    public static HTTPRequest AddDefaultHeaders(this HTTPRequest request, int tenantId, bool addPasswordToken = false)
    {
        if (request == null)
            return request;
        
        request.AddHeader("X-Jig-App", GameManager.Instance.AppName);

        if (!string.IsNullOrEmpty(AccountManager.Instance.SessionId))
        {
            request.AddHeader("X-Jig-Session-Id", AccountManager.Instance.SessionId);
        }

        if (Security.HasJigPasswordToken && addPasswordToken)
        {
            request.AddHeader("X-Jig-Resource-Token", Security.JigPasswordToken ?? "");
        }
        
        if (Security.IsLoggedIn())
        {
            request.AddHeader("Authorization", "Bearer " + Security.AuthToken);

            if (tenantId > 0)
            {
                request.AddHeader("X-Jig-Tenant-Id", tenantId.ToString());
            }
        }

        return request;
    }

    /// <summary>
    /// Sets the timeout for the passed in web request
    /// </summary>
    /// <param name="request"></param>
    /// <param name="timeAsSec"></param>
    public static void SetTimeout(this HTTPRequest request, int timeAsSec)
    {
        if (request == null)
            return;
        
        request.TimeoutSettings.Timeout = System.TimeSpan.FromSeconds(timeAsSec);
    }

    public static void AddRawData(this HTTPRequest request, byte[] bytes)
    {
        request.SetHeader("Content-Type", "application/json");
        request.UploadSettings.UploadStream = new MemoryStream(bytes);
    }
    
    public static void AddRawData(this HTTPRequest request, string dataString)
    {
        request.SetHeader("Content-Type", "application/json");
        request.UploadSettings.UploadStream = new MemoryStream(Encoding.UTF8.GetBytes(dataString));
    }

    /**
     * Returns true if request is going to be retried, essentially if it fails
     */
    public static bool TryResend(this HTTPRequest req, HTTPResponse res)
    {
        if (req.WillBeRetried(res))
        {
            /* We do not want to decrement it if it fails, then it will count as 2*/
            req.RetryAttempts--;

            req = Clone(req); //Because of the different behavior of HTTP package when requests fail and when they don't, you must clone the request instance before resending it.
            
            req.SendWithLog();
            return true;
        }

        return false;
    }

    /**
     * Returns true if request is going to be retried, essentially if it fails but instead of retrying
     * it does not think it does, to help debug fake issues from backend.
     */
    public static bool WillBeRetried(this HTTPRequest req, HTTPResponse res)
    {
        if (req == null || req.RetryAttempts <= 0)
            return false;

        // Manually check if HTTPResponse is null to access status code even if exception happens
        if(req.State == HTTPRequestStates.ConnectionTimedOut || req.State == HTTPRequestStates.TimedOut) {
            return true;
        }
        
        if (res != null)
        {
            // These are custom codes from the HTTP package
            if (res.StatusCode == 0 || (res.StatusCode >= 500 && res.StatusCode != 501))
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Clones a <see cref="HTTPRequest"/> and copies over all retry counters.
    /// This method also tries to clone a bit more then the UnityHttp request Clone method
    /// </summary>
    /// <returns> A new <see cref="HTTPRequest"/> instance that is a clone of the supplied <see cref="HTTPRequest"/>.</returns>
    ///  
    /// <remarks>
    /// This wrapper method to the library method allows us to make a clone of our request that copies all associated headers so we can resend our request easily.
    /// </remarks>
    private static HTTPRequest Clone(this HTTPRequest request)
    {
        if (request == null)
        {
            UnityEngine.Debug.LogError("Request is null");
            return null;
        }

        // clone the request itself
        var cloned = new HTTPRequest(request.Uri, request.MethodType, request.Callback);

        // copy base request configurations
        cloned.DownloadSettings = request.DownloadSettings;
        cloned.ProxySettings = request.ProxySettings;
        cloned.TimeoutSettings = request.TimeoutSettings;

        // check our stored headers and add them from our cached headers (HTTPToolkit.cs)
        if (request.CachedHeaders != null)
        {
            foreach (var header in request.CachedHeaders)
            {
                if (header.Value != null)
                {
                    foreach (var values in header.Value)
                    {
                        cloned.AddHeader(header.Key, values);
                    }
                } 
            }
        }
        else
        {
            UnityEngine.Debug.LogError("Tried to resend request but the CachedHeaders field was null.");
        }

        cloned.SetRetryAttempts(request.RetryAttempts);

        if (request.UploadSettings.UploadStream != null)
        {
            MemoryStream? memstream = request.UploadSettings.UploadStream as MemoryStream;
            if (memstream != null) 
            {
                cloned.UploadSettings.UploadStream = new MemoryStream(memstream.ToArray());
            }
        }

        return cloned;
    }

    /// <summary>
    /// Sets the amount of retry attempts a request can do.
    /// This method also stores all headers that may have been added
    /// </summary>
    /// <param name="req"></param>
    /// <param name="attempts"></param>
    public static void SetRetryAttempts(this HTTPRequest req, int attempts)
    {
        req.RetryAttempts = attempts;
        // Hack for now, since http unity package doesent handle the retry attempts properly, we clone and store the headers for each set
        // in order for us to be able to restore them if we need to perform a resend. For now, this is not part of our new wrapper, so we do it here
        req.CachedHeaders = CloneHeaders(req);
    }
    
    /// <summary>
    /// HTTPRequests clone method does not copy all headers for you...I hate it...So we do it manually for now :D
    /// </summary>
    private static Dictionary<string, List<string>> CloneHeaders(HTTPRequest req)
    {
        // This is an exakt copy of the implementation in HTTPRequest.cs inside the HTTP package. We have to do it manually as it's inaccessible
        // from the http package...

        Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // enumerate only the local cache in this request that were the added headers by the host code.
        req.EnumerateHeaders(delegate (string header, List<string> values) {
            dict[header] = new List<string>(values);
        }, true);
        
        return dict;
    }
}
