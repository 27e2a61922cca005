using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensions
{
    private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$");
    private const int MAX_NAME_LENGTH = 64;
    private const int MAX_COMPANY_NAME_LENGTH = 100;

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

    // An input field's validator: every typed character but a backslash.
    public static char ValidateTextWithoutBackslashes(string text, int charIndex, char addedChar)
    {
        return addedChar == '\\' ? '\0' : addedChar;
    }

    // A typed number, with either '.' or ',' as the decimal separator.
    public static bool TryParseFloatInput(this string text, out float value)
    {
        return float.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // The text without control characters other than line breaks and tabs ("\r\n" becomes "\n").
    public static string RemoveControlCharactersForJson(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return new string(text.Replace("\r\n", "\n").Where(c => !char.IsControl(c) || c == '\n' || c == '\t').ToArray());
    }

    // Text that goes into the jig's JSON as typed: no control characters (line breaks and tabs stay), no backslashes,
    // and single quotes for double ones.
    public static string SanitizeForJson(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return RemoveControlCharactersForJson(text).Replace("\\", string.Empty).Replace('"', '\'');
    }

    // "5465FC" or "#5465FC" (also 3, 4 or 8 digits) as a colour; null when it is not one.
    public static Color? HexToColor(this string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;

        string digits = hex.Trim().TrimStart('#');
        if (!digits.All(Uri.IsHexDigit) || !(digits.Length == 3 || digits.Length == 4 || digits.Length == 6 || digits.Length == 8))
            return null;

        return ColorUtility.TryParseHtmlString("#" + digits, out Color color) ? color : (Color?)null;
    }

    public static bool IsEmail(this string text)
    {
        return !string.IsNullOrEmpty(text) && EmailPattern.IsMatch(text.Trim());
    }

    // A person's name: letters (any script) with spaces, hyphens, apostrophes and dots between them.
    public static bool IsValidName(this string text)
    {
        string name = text?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > MAX_NAME_LENGTH || !name.Any(char.IsLetter))
            return false;

        return name.All(c => char.IsLetter(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark ||
                             c == ' ' || c == '-' || c == '\'' || c == '.' || c == '’');
    }

    // A company name: some letter or digit, no control characters, not too long.
    public static bool IsValidCompanyName(this string text)
    {
        string name = text?.Trim();
        return !string.IsNullOrEmpty(name) && name.Length <= MAX_COMPANY_NAME_LENGTH &&
               name.Any(char.IsLetterOrDigit) && !name.Any(char.IsControl);
    }

    // The first maxLength characters, with "..." after them when something was cut and asked for.
    public static string Truncate(this string text, int maxLength, bool addEllipsis = false)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        return text.Substring(0, maxLength) + (addEllipsis ? "..." : string.Empty);
    }

    // The path with its extension in lower case ("Model.GLB" -> "Model.glb").
    public static string ToLowerCaseExtension(this string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        string extension = System.IO.Path.GetExtension(path);
        return extension.Length == 0 ? path : path.Substring(0, path.Length - extension.Length) + extension.ToLowerInvariant();
    }

    // Only letters, digits and spaces are kept (a search text).
    public static string RemoveSpecialCharacters(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var kept = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c) || c == ' ')
                kept.Append(c);
        }

        return kept.ToString();
    }

    // Where each occurrence of the value starts, left to right (occurrences do not overlap).
    public static List<int> AllIndexesOf(this string text, string value, StringComparison comparison = StringComparison.Ordinal)
    {
        var indexes = new List<int>();
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
            return indexes;

        for (int index = text.IndexOf(value, comparison); index >= 0; index = text.IndexOf(value, index + value.Length, comparison))
            indexes.Add(index);

        return indexes;
    }

    public static string UppercaseFirst(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    // The first letter or digit, in upper case ("" when there is none): an avatar's initial.
    public static string GetFirstLetter(this string text)
    {
        char first = (text ?? string.Empty).FirstOrDefault(char.IsLetterOrDigit);
        return first == '\0' ? string.Empty : char.ToUpperInvariant(first).ToString();
    }

    public static void CopyToClipboard(this string text)
    {
        GUIUtility.systemCopyBuffer = text ?? string.Empty;
    }
}
