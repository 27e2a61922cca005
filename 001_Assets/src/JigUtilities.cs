using System;

public static class JigUtilities
{
    // -1, 0 or 1 as version a is older than, equal to or newer than version b ("1.2" equals "1.2.0").
    public static int CompareVersion(string a, string b)
    {
        string[] left = (a ?? "").Split('.');
        string[] right = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int l = i < left.Length && int.TryParse(left[i], out int lv) ? lv : 0;
            int r = i < right.Length && int.TryParse(right[i], out int rv) ? rv : 0;
            if (l != r)
            {
                return l < r ? -1 : 1;
            }
        }

        return 0;
    }
}
