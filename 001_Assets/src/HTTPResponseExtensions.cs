/*
 * Tells whether a response came from a cache by checking its x-cache header.
 */
using Best.HTTP;

public static class HTTPResponseExtensions
{
    public static bool IsFromAWSCache(this HTTPResponse response)
    {
        if (response == null || !response.HasHeader("x-cache")) return false;
        string? value = response.GetFirstHeaderValue("x-cache");
        // The match is case-sensitive: "Hit" anywhere in the value counts, while "Miss" or a
        // lowercase "hit" does not.
        return value != null && value.Contains("Hit");
    }
}
