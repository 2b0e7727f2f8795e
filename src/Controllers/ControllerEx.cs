/*
 * Extension helpers that turn the OData-style query string of a request into LINQ on an
 * IQueryable. ApplyFilter, ApplyOrderBy, ApplyIncludes and ApplyPagination each read one parameter
 * ($filter, $orderby, $expand, $skip/$top) and return the narrowed query, so controllers can chain
 * them and then count or materialize the result. Filter and order-by go through
 * Community.OData.Linq: they reuse a query that is already an ODataQuery wrapper, or create a
 * case-insensitive one via ToOData. The remaining helpers read the caller's NameIdentifier claim,
 * build dynamic Id matches and materialize queries asynchronously.
 */
using System.IO.Pipelines;
using Community.OData.Linq;
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Security;
using MelviZa.Models;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using System.Security.Claims;
using System.Text.RegularExpressions;
using MelviZa.ViewModels.Security;
using Microsoft.AspNetCore.Routing;

namespace MelviZa.API.Controllers;

public static partial class ControllerEx
{
    public static string? GetUserId(this ClaimsPrincipal principal)
    {
        // Returns null when the principal has no NameIdentifier claim.
        return principal.FindFirstValue(ClaimTypes.NameIdentifier);
    }

    public static async Task<List<TOut>> ToCursorAsync<TOut>(
    this IQueryable query,
    CancellationToken cancellationToken = default)
    where TOut : class
    {
        var result = new List<TOut>();

        // The non-generic query is viewed as object so EF Core can stream it asynchronously, and
        // Mapster maps each row as it arrives.
        await foreach (var entity in query.OfType<object>().AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            result.Add(entity.Adapt<TOut>());
        }

        return result;
    }

    public static ODataQuery<T> ToOData<T>(this IQueryable<T> query) =>
        query.OData(options =>
        {
            // Case-insensitivity is set on both the options and the member resolver, so property
            // names in $filter and $orderby match in any casing.
            options.EnableCaseInsensitive = true;
            options.Resolver.EnableCaseInsensitive = true;
        });

    [GeneratedRegex("datetime\\\\(.+?)\\\\")]
    private static partial Regex Regex_DateTime();
    [GeneratedRegex("substringof\\(\\s*(.+?\\){0,1}),\\s*(.+?\\){0,1})\\s*\\)")]
    private static partial Regex Regex_Contains();
    [GeneratedRegex("Id(\\w*) eq (\\w+)")]
    private static partial Regex Regex_Id();
    [GeneratedRegex(@"\s*and\s*$")]
    private static partial Regex Regex_Final_And();

    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, IQueryCollection queryString, Func<IQueryable<T>, string, (IQueryable<T>, string)>? parse = null)
    {
        if (!queryString.TryGetValue("$filter", out var filterString))
        {
            return query;
        }

        var filter = (string?)filterString ?? "";

        // The rewrites run before parse, so the callback sees the normalized syntax. This one
        // keeps only the text between the backslashes that follow datetime.
        filter = Regex_DateTime().Replace(filter, "$1");
        // Swaps the arguments into contains form, e.g. substringof('ab', Name) becomes
        // contains(Name,'ab').
        filter = Regex_Contains().Replace(filter, "contains($2,$1)");
        // Quotes a bare value compared to a name ending in Id, e.g. Id eq 42 becomes Id eq '42'
        // and TenantId eq abc becomes TenantId eq 'abc'. A value that is already quoted doesn't
        // match, because \w+ must follow the space directly.
        filter = Regex_Id().Replace(filter, "Id$1 eq '$2'");

        if (parse != null)
        {
            (query, filter) = parse(query, filter);
        }

        var odata = query as ODataQuery<T>;

        if (odata is null)
        {
            odata = query.ToOData();
        }

        // Drops a trailing and, such as one left when parse removed the last clause, so the OData
        // parser never gets an incomplete expression.
        filter = Regex_Final_And().Replace(filter, "");

        return odata.Filter(filter).ToOriginalQuery();
    }

    public static IQueryable<T> ApplyOrderBy<T>(this IQueryable<T> query, IQueryCollection queryString, string def = "")
    {
        if (!queryString.TryGetValue("$orderby", out var orderbyString))
        {
            // With no $orderby, def is applied as a Dynamic LINQ ordering string; an empty def
            // leaves the order unspecified.
            return string.IsNullOrEmpty(def) ? query : query.OrderBy(def);
        }

        var odata = query as ODataQuery<T>;

        if (odata is null)
        {
            odata = query.ToOData();
        }

        return odata.OrderBy(orderbyString!).ToOriginalQuery();
    }

    public static IQueryable<T> ApplyPagination<T>(this IQueryable<T> query, IQueryCollection queryString)
    {
        // Only the first value of each parameter is read, and a non-numeric value makes
        // Convert.ToInt32 throw. Without $top, at most 1000 rows are returned.
        var skip = queryString.TryGetValue("$skip", out var skipString) ? Convert.ToInt32(skipString[0]) : 0;

        var top = queryString.TryGetValue("$top", out var topString) ? Convert.ToInt32(topString[0]) : 1000;

        return query.Skip(skip).Take(top);
    }

    public static IQueryable<T> ApplyIncludes<T>(this IQueryable<T> query, IQueryCollection queryString) 
        where T : class
    {
        if (!queryString.TryGetValue("$expand", out var expandString))
        {
            return query;
        }

        foreach (var item in expandString)
        {
            if (!string.IsNullOrWhiteSpace(item))
            {
                // Each non-blank value goes to EF Core whole, as a single navigation path.
                query = query.Include(item);
            }
        }

        return query;
    }

    // helper per leggere l'Id dell'utente corrente
    public static string? GetCurrentUserId(this ControllerBase controller)
    {
        return controller.User.Claims.FirstOrDefault(
            c => c.Type == ClaimTypes.NameIdentifier)?.Value;
    }

    // Dynamic OR of all values in the list
    // produces: Id == @0 || Id == @1 || Id == @2; no values, no rows
    public static IQueryable<T1> WhereIn<T1, T2>(this IQueryable<T1> queryable, IEnumerable<T2> values, Func<T2, string> selector) where T1 : IModel
    {
        var list = values.Select(selector).ToArray();
        if (list.Length == 0)
            return queryable.Where(x => false);
        // The selected strings are passed as the argument array for the @i placeholders and are
        // not written into the expression text.
        return queryable.Where(string.Join(" || ", list.Select((v, i) => $"Id == @{i}")), list);
    }

    public static async Task<ILookup<TKey, TElement>> ToLookupAsync<TKey, TElement>(
        this IQueryable<TElement> query, Func<TElement, TKey> selector,
        CancellationToken cancellationToken = default) =>
        (await query.ToArrayAsync(cancellationToken)).ToLookup(selector);
}
