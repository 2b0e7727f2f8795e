/*
 * Runs a query and collects its rows into a Cursor from MelviZa.Collections. Every method first
 * passes the query through AsExpanded, so MelviZaExpressionVisitor's rewrites apply before the
 * provider executes it. Overloads on an untyped IQueryable convert rows through MapTo, or through
 * MelviZa.Extensions.CursorEx in the untyped AppendToAsync. Overloads that take a mapper apply it
 * to each row. The synchronous methods do not filter null rows, while the async ones skip them and
 * read through EF Core's AsAsyncEnumerable, which needs a provider that supports async
 * enumeration.
 */
using System.Linq.Expressions;
using MelviZa.API.Extensions;
using MelviZa.Collections;
using MelviZa.Reflection;
using Microsoft.EntityFrameworkCore;

namespace MelviZa.API.Extensions;

public static class CursorEx
{
  public static Cursor<T> ToCursor<T>(this IQueryable<T> queryable)
  {
    var cursor = new Cursor<T>();
    cursor.AddRange(queryable.AsExpanded());
    return cursor;
  }

  public static Cursor<T> ToCursor<T>(this IQueryable queryable)
  {
    // Delegates to the untyped AppendTo, which converts the rows to T with MapTo.
    return queryable.AsExpanded().AppendTo(new Cursor<T>());
  }

  /// <summary>
  /// The unused T argument only lets the compiler infer T from a sample value, such as an
  /// anonymous-type instance, where T cannot be written out.
  /// </summary>
  public static Cursor<T> ToCursor<T>(this IQueryable queryable, T _)
  {
    return queryable.AsExpanded().AppendTo(new Cursor<T>());
  }

  public static Cursor<object?> ToCursor(this IQueryable queryable)
  {
    var cursor = new Cursor<object?>();
    // Rows are added one at a time as object, nulls included, with no conversion.
    foreach (var obj in queryable.AsExpanded())
      cursor.Add(obj);
    return cursor;
  }

  public static Cursor<TOut> ToCursor<TIn, TOut>(this IQueryable<TIn> queryable, Func<TIn, TOut> mapper)
  {
    var cursor = new Cursor<TOut>();
    cursor.AddRange(queryable.AsExpanded().Select(m => mapper(m)));
    return cursor;
  }

  public static Cursor<T> AppendTo<T>(this IQueryable<T> queryable, Cursor<T> cursor)
  {
    cursor.AddRange(queryable.AsExpanded());
    return cursor;
  }

  public static Cursor<T> AppendTo<T>(this IQueryable queryable, Cursor<T> cursor)
  {
    // All rows are buffered as objects first, so MapTo converts the whole list to T[] in a single
    // call before it is appended.
    List<object?> results = [];

    foreach (var result in queryable.AsExpanded())
      results.Add(result);

    cursor.AddRange(results.MapTo<T[]>());
    return cursor;
  }

  public static Cursor<object?> AppendTo(this IQueryable queryable, Cursor<object?> cursor)
  {
    foreach (var obj in queryable.AsExpanded())
      cursor.Add(obj);
    return cursor;
  }

  public static async Task<Cursor<T>> ToCursorAsync<T>(this IQueryable<T> queryable, CancellationToken cancellationToken = default)
  {
    // WithCancellation hands the token to the async enumeration, so the token can stop the read
    // between rows.
    var queryAsync = queryable.AsExpanded().AsAsyncEnumerable().WithCancellation(cancellationToken);

    var cursor = new Cursor<T>();
    await foreach (var result in queryAsync)
      if (result is not null)
        cursor.Add(result);
    return cursor;
  }

  public static async Task<Cursor<T>> ToCursorAsync<T>(this IQueryable queryable, CancellationToken cancellationToken = default)
  {
    // OfType<object?> gives the untyped query an element type so that AsAsyncEnumerable can be
    // applied; each non-null row is then converted on its own with MapTo<T>.
    var queryAsync = queryable.AsExpanded().OfType<object?>().AsAsyncEnumerable().WithCancellation(cancellationToken);

    var cursor = new Cursor<T>();
    await foreach (var result in queryAsync)
      if (result is not null)
        cursor.Add(result.MapTo<T>());
    return cursor;
  }

  public static Task<Cursor<object?>> ToCursorAsync(this IQueryable queryable, CancellationToken cancellationToken = default)
  {
    // With T as object?, each non-null row still passes through MapTo<object?>, and null rows are
    // dropped, unlike in the synchronous ToCursor.
    return queryable.ToCursorAsync<object?>(cancellationToken);
  }

  public static async Task<Cursor<TOut>> ToCursorAsync<TIn, TOut>(this IQueryable<TIn> queryable,
                                                         Func<TIn, TOut> mapper,
                                                         CancellationToken cancellationToken = default)
  {
    var queryAsync = queryable.AsExpanded().AsAsyncEnumerable().WithCancellation(cancellationToken);

    // Rows are read to the end into a Cursor<TIn> before mapper runs, so mapper is called only
    // after the query has finished and outside it.
    var cursor = new Cursor<TIn>();
    await foreach (var result in queryAsync)
      if (result is not null)
        cursor.Add(result);

    var mapped = new Cursor<TOut>();
    foreach (var item in cursor)
      mapped.Add(mapper(item));
    return mapped;
  }

  public static async Task<Cursor<T>> AppendToAsync<T>(this IQueryable<T> queryable,
                                                       Cursor<T> cursor,
                                                       CancellationToken cancellationToken = default)
  {
    // The caller's cursor is filled in place and is the instance returned.
    var queryAsync = queryable.AsExpanded().AsAsyncEnumerable().WithCancellation(cancellationToken);

    await foreach (var result in queryAsync)
      if (result is not null)
        cursor.Add(result);

    return cursor;
  }

  public static async Task<Cursor<T>> AppendToAsync<T>(this IQueryable queryable,
                                                       Cursor<T> cursor,
                                                       CancellationToken cancellationToken = default)
  {
    // Non-null rows are collected untyped first and converted to T as one batch after the read
    // ends.
    var queryAsync = queryable.AsExpanded().OfType<object?>().AsAsyncEnumerable().WithCancellation(cancellationToken);

    var rows = new Cursor<object?>();
    await foreach (var result in queryAsync)
      if (result is not null)
        rows.Add(result);

    // Rows are converted to T through the MelviZa.Extensions cursor helper, not MapTo.
    cursor.AddRange(MelviZa.Extensions.CursorEx.ToCursor<T>(rows));
    return cursor;
  }
}
