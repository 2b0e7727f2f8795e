/*
 * Each method wraps a TryParse with the named culture and turns failed or null text into null. An
 * unknown culture name still throws, because GetCultureInfo runs before parsing.
 */
using System.Globalization;

namespace MelviZa.IO;

/// <summary>
/// Culture-aware parsing that gives null when the text doesn't parse.
/// </summary>
public static class Parse
{
    /// <summary>
    /// The text must match format exactly; DateTimeStyles.None rejects leading or trailing spaces.
    /// </summary>
    public static DateTime? ToDateTimeExact(string? text, string format, string culture) =>
        DateTime.TryParseExact(text, format, CultureInfo.GetCultureInfo(culture), DateTimeStyles.None, out var value) ? value : null;

    public static long? ToLong(string? text, string culture) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.GetCultureInfo(culture), out var value) ? value : null;

    public static int? ToInt(string? text, string culture) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.GetCultureInfo(culture), out var value) ? value : null;
}
