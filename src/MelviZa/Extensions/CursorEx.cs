using System.Linq.Dynamic.Core;
using MelviZa.Collections;
using MelviZa.Reflection;

namespace MelviZa.Extensions;

public static class CursorEx
{
    public static Cursor<T> ToCursor<T>(this IEnumerable<T> items) => new(items);

    public static Cursor<TOut> ToCursor<TIn, TOut>(this IEnumerable<TIn> items, Func<TIn, TOut> mapper) =>
        new(items.Select(mapper));

    /// <summary>
    /// Maps each row to T by its property names.
    /// </summary>
    public static Cursor<T> ToCursor<T>(Cursor<object?> rows) => new(rows.Select(row => row.MapTo<T>()));

    /// <summary>
    /// Orders by a dynamic expression such as "Name asc" or "Size desc, Name".
    /// </summary>
    public static IQueryable<T> Sort<T>(this IQueryable<T> query, string ordering) =>
        string.IsNullOrWhiteSpace(ordering) ? query : query.OrderBy(ordering);

    /// <summary>
    /// Skips and takes a page; a null or non-positive value leaves that step out.
    /// </summary>
    public static IQueryable<T> AsPager<T>(this IQueryable<T> query, int? skip, int? take)
    {
        if (skip > 0)
            query = query.Skip(skip.Value);
        if (take > 0)
            query = query.Take(take.Value);
        return query;
    }

    /// <summary>
    /// Runs the async predicate on each item in turn and yields the item with its result.
    /// </summary>
    public static async IAsyncEnumerable<(T Item, TResult Result)> EachAsync<T, TResult>(
        this IEnumerable<T> items, Func<T, Task<TResult>> action)
    {
        foreach (var item in items)
            yield return (item, await action(item));
    }
}
