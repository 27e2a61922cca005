public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value)
    {
        return string.IsNullOrEmpty(value);
    }

    // The name without the element's "UID_" prefix.
    public static string NamePart(this string name)
    {
        int separator = name.IndexOf('_');
        return separator >= 0 ? name.Substring(separator + 1) : name;
    }
}
