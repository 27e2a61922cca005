using System;

// Base64 with the URL alphabet and no padding, as JWTs use it.
public static class Base64Url
{
    public static byte[] Decode(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
