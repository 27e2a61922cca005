using System.Globalization;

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

    // The added character when text plus it still reads as an unsigned decimal number (digits and one separator), or 0 to block it.
    public static char ValidateDecimalInput(this string text, char addedChar)
    {
        if (char.IsDigit(addedChar))
            return addedChar;

        if ((addedChar == '.' || addedChar == ',') && text.IndexOf('.') < 0 && text.IndexOf(',') < 0)
            return addedChar;

        return '\0';
    }

    // A typed number, with either '.' or ',' as the decimal separator.
    public static bool TryParseFloatInput(this string text, out float value)
    {
        return float.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
