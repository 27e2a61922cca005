using System.Globalization;

public static class StringExtensions
{
    /// <summary>
    /// Returns the added character when text plus it still reads as an unsigned decimal
    /// number (digits and one separator), or 0 to block it.
    /// </summary>
    public static char ValidateDecimalInput(this string text, char addedChar)
    {
        if (char.IsDigit(addedChar))
            return addedChar;

        if ((addedChar == '.' || addedChar == ',') && text.IndexOf('.') < 0 && text.IndexOf(',') < 0)
            return addedChar;

        return '\0';
    }

    /// <summary>Parses a typed number, with either '.' or ',' as the decimal separator.</summary>
    public static bool TryParseFloatInput(this string text, out float value)
    {
        return float.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
