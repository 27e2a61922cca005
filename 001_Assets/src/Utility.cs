using System.Linq;
using UnityEngine;

// Sizes in bytes and megabytes, and averages of points and rotations.
public static class Utility
{
    private const long BYTES_PER_MEGABYTE = 1024 * 1024;

    public static int BytesToMegaBytes(long bytes) => (int)(bytes / BYTES_PER_MEGABYTE);

    public static long MegaBytesToBytes(int megaBytes) => megaBytes * BYTES_PER_MEGABYTE;

    // "512 MB", or "1 GB" / "1.5 GB" from 1024 MB up (decimals only when asked).
    public static string ConvertMegaBytesToString(int megaBytes, bool displayDecimals)
    {
        if (megaBytes < 1024)
            return $"{megaBytes} MB";
        float gigaBytes = megaBytes / 1024f;
        return displayDecimals ? $"{gigaBytes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} GB" : $"{(int)gigaBytes} GB";
    }

    public static string ConvertBytesToString(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < BYTES_PER_MEGABYTE)
            return $"{bytes / 1024} KB";
        return ConvertMegaBytesToString(BytesToMegaBytes(bytes), true);
    }

    public static Vector3 GetBaryCenter(Vector3[] points)
    {
        if (points == null || points.Length == 0)
            return Vector3.zero;
        return points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Length;
    }

    // The normalised sum of the rotations, each turned to the first one's hemisphere.
    public static Quaternion GetAverageRotation(Quaternion[] rotations)
    {
        if (rotations == null || rotations.Length == 0)
            return Quaternion.identity;
        Quaternion first = rotations[0];
        float x = 0f, y = 0f, z = 0f, w = 0f;
        foreach (Quaternion q in rotations)
        {
            float sign = Quaternion.Dot(first, q) < 0f ? -1f : 1f;
            x += q.x * sign; y += q.y * sign; z += q.z * sign; w += q.w * sign;
        }
        return Quaternion.Normalize(new Quaternion(x, y, z, w));
    }
}
