/*
 * Encodes JSON objects or strings as Base64 over their UTF-8 bytes and decodes Base64 back to
 * text.
 */
using System;
using System.Text;
using Boomlagoon.JSON;

public static class JSONExtensions
{
    public static string ToBase64(this JSONObject obj)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(obj.ToString()));
    }
    
    public static string ToBase64(this string str)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
    }
    
    public static string FromBase64(this string str)
    {
        // Input that is not valid Base64 makes Convert.FromBase64String throw a FormatException.
        return Encoding.UTF8.GetString(Convert.FromBase64String(str));
    }
}
