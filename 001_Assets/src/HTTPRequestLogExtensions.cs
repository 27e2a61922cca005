using Best.HTTP;
using UnityEngine;

// Sends a request and logs where it went.
public static class HTTPRequestLogExtensions
{
    public static HTTPRequest SendWithLog(this HTTPRequest request, string note = null)
    {
        Debug.Log($"HTTP {request.MethodType} {request.Uri}" + (string.IsNullOrEmpty(note) ? "" : " (" + note + ")"));
        return request.Send();
    }
}
