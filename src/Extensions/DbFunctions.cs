namespace MelviZa.API.Extensions;

/// <summary>
/// Date arithmetic on nullable dates that MelviZaExpressionVisitor puts in place of the DateTime
/// Add* calls: a null date or amount gives null.
/// </summary>
internal static class DbFunctions
{
    public static DateTime? AddYears(DateTime? value, int? amount) => amount is null ? null : value?.AddYears(amount.Value);
    public static DateTime? AddMonths(DateTime? value, int? amount) => amount is null ? null : value?.AddMonths(amount.Value);
    public static DateTime? AddDays(DateTime? value, int? amount) => amount is null ? null : value?.AddDays(amount.Value);
    public static DateTime? AddHours(DateTime? value, int? amount) => amount is null ? null : value?.AddHours(amount.Value);
    public static DateTime? AddMinutes(DateTime? value, int? amount) => amount is null ? null : value?.AddMinutes(amount.Value);
    public static DateTime? AddSeconds(DateTime? value, int? amount) => amount is null ? null : value?.AddSeconds(amount.Value);
    public static DateTime? AddMilliseconds(DateTime? value, int? amount) => amount is null ? null : value?.AddMilliseconds(amount.Value);
}
