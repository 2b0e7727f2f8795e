using System.Text.RegularExpressions;

namespace MelviZa.Extensions;

/// <summary>
/// String helpers. Inside a query MelviZaExpressionVisitor (AsExpanded) rewrites them into calls
/// the database translates; these bodies give the same result in memory.
/// </summary>
public static class StringEx
{
    public static bool IsEmpty(this string? value) => value is null || value.Trim() == string.Empty;

    public static string Left(this string value, int length) => value.Substring(0, length);

    public static string Right(this string value, int length) => value.Substring(value.Length - length, length);

    /// <summary>
    /// SQL LIKE: % matches any run of characters, _ one character.
    /// </summary>
    public static bool Like(this string? value, string pattern) =>
        value is not null &&
        Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// True when the value occurs in the list text, e.g. "B".In("A,B,C").
    /// </summary>
    public static bool In(this string value, string list) => list.Contains(value);

    public static bool ContainsAny(this string value, string search, string separator) =>
        value.ContainsAny(search.Split(separator));

    public static bool ContainsAny(this string value, params string[] values) => values.Any(value.Contains);
}
