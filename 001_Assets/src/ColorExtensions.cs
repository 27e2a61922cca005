/*
 * Colour helpers: copying a colour with a new alpha, comparing colours channel by channel within a
 * tolerance, and turning a string into a repeatable pastel colour. HSLFromString hashes each
 * character with Fnv1aHash, reduces the sum to a hue and hands it to HSLToRGB for conversion.
 */
using UnityEngine;

public static class ColorExtensions
{
    public static Color DuplicateWithAlpha(this Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }
    
    /// <summary>
    /// Each channel must differ by strictly less than the tolerance; for example, 0.500 and 0.505
    /// match at the default 0.01, and alpha is skipped when ignoreAlpha is true.
    /// </summary>
    public static bool Equals(this Color color, Color color2, bool ignoreAlpha, float tolerance = 0.01f)
    {
        return Mathf.Abs(color.r - color2.r) < tolerance && Mathf.Abs(color.g - color2.g) < tolerance && Mathf.Abs(color.b - color2.b) < tolerance &&  (ignoreAlpha || Mathf.Abs(color.a - color2.a) < tolerance);
    }

    public static Color HSLFromString(this string email)
    {
        int hash = 0;
        
        for (int i = 0; i < email.Length; i++) 
        {
            // Each character is hashed on its own into the range 0–14 and weighted by its 1-based
            // position, so the same string always yields the same hue.
            int hex = (int)(Fnv1aHash(email[i].ToString()) % 15);
            hash += hex * (i + 1);
        }

        int hue = hash % 360;
        // Saturation 0.8 and lightness 0.9 give q = 0.98 and p = 0.82 in HSLToRGB, so every
        // channel falls between 0.82 and 0.98: a pale tint in which only the hue varies.
        int saturation = 80;
        int lightness = 90;
        
        return HSLToRGB(hue / 360f, saturation / 100f, lightness / 100f);
    }
    
    public static Color HSLToRGB(float hue, float saturation, float lightness)
    {
        float Hue2Rgb(float p, float q, float t)
        {
            if (t < 0) t += 1f;
            if (t > 1) t -= 1f;
            if (t < 1f/6f) return p + (q - p) * 6f * t;
            if (t < 1f/2f) return q;
            if (t < 2f/3f) return p + (q - p) * (2f/3f - t) * 6f;
            return p;
        }

        float q = lightness < 0.5f ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
        float p = 2f * lightness - q;

        float r = Hue2Rgb(p, q, hue + 1f/3f);
        float g = Hue2Rgb(p, q, hue);
        float b = Hue2Rgb(p, q, hue - 1f/3f);

        return new Color(r, g, b);
    }
    
    private static uint Fnv1aHash(string toHash)
    {
        // This is 32-bit FNV-1a: each char is xored in, then the hash is multiplied by the prime,
        // relying on unchecked uint wrap-around.
        uint prime = 0x01000193; //   16777619
        uint hash = 0x811c9dc5; //   2166136261

        for(int i = 0; i < toHash.Length; i++)
        {
            hash = hash ^ toHash[i];
            hash *= prime;
        }

        return hash;
    }
}
