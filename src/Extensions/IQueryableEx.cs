/*
 * Adds helpers over IQueryable for Entity Framework Core queries. GetDbContext walks from the
 * query provider through EF Core's private query compiler and context factory to the state
 * manager's context. IncludeStr applies Include by string path. AsExpanded rewrites a query's
 * expression tree with MelviZaExpressionVisitor and builds a new query from the same provider;
 * CursorEx calls it before running any query.
 */
using System.Linq.Expressions;
using System.Reflection;
using MelviZa.API.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.Internal;

namespace MelviZa.API.Extensions;

public static class IQueryableEx
{
  /// <summary>
  /// Get DbContext associated with a Query.
  /// </summary>
  /// <param name="query">The <see cref="IQueryable"/> instance from which retrieve the <see cref="DbContext"/>.</param>
  /// <returns>DbContext.</returns>
  public static DbContext GetDbContext(this IQueryable query)
  {
    // Each step reads a non-public member by its EF Core name, so this depends on those internal
    // names. It works only when query.Provider is an EntityQueryProvider, since any other provider
    // makes GetValue throw. The null-forgiving operators turn a missing member into a
    // NullReferenceException.
    var flags = BindingFlags.NonPublic | BindingFlags.Instance;
    var queryCompiler = typeof(EntityQueryProvider).GetField("_queryCompiler", flags)!.GetValue(query.Provider)!;
    var queryContextFactory = queryCompiler.GetType().GetField("_queryContextFactory", flags)!.GetValue(queryCompiler)!;
    var dependencies = typeof(RelationalQueryContextFactory).GetProperty("Dependencies", flags)!.GetValue(queryContextFactory)!;
    // QueryContextDependencies is looked up again by name in the DbContext assembly, and
    // StateManager is read with both public and non-public flags.
    var stateManager = typeof(DbContext).Assembly.GetType(typeof(Microsoft.EntityFrameworkCore.Query.QueryContextDependencies).FullName!)!.GetProperty("StateManager", flags | BindingFlags.Public)!.GetValue(dependencies)!;
    return ((Microsoft.EntityFrameworkCore.ChangeTracking.Internal.IStateManager)stateManager).Context!;
  }

  /// <summary>
  /// Force an include to the query.
  /// </summary>
  /// <param name="query">The <see cref="IQueryable"/> instance where to insert `include`.</param>
  /// <param name="path">The `include` expression.</param>
  public static IQueryable IncludeStr(this IQueryable query, string path)
  {
    ArgumentNullException.ThrowIfNull(query);
    ArgumentNullException.ThrowIfNull(path);

    // Picks the last public static Include overload whose second parameter is a string and closes
    // it over the query's element type.
    var includeMethodInfo = typeof(EntityFrameworkQueryableExtensions).GetMethods(BindingFlags.Static | BindingFlags.Public).Last
      (m => m.Name == nameof(EntityFrameworkQueryableExtensions.Include) && m.GetParameters()[1].ParameterType == typeof(string))
      .MakeGenericMethod(query.ElementType);

    // A comma-separated path applies one Include per segment: "Orders,Orders.Lines" gives two
    // chained Include calls. Segments are not trimmed.
    var includes = path.Split(',');
    foreach (var include in includes)
      query = (IQueryable?)includeMethodInfo.Invoke(null, [query, include])
              ?? throw new Exception($"Impossibile applicare la seguente include `{include}`");

    return query;
  }

  public static bool In<T>(this T value, IQueryable<T> queryable)
  {
    // Called directly, this runs Queryable.Contains against the query; inside a query expression,
    // MelviZaExpressionVisitor replaces the call with Enumerable.Contains.
    return queryable.Contains(value);
  }

  public static IQueryable AsExpanded(this IQueryable queryable)
  {
    var visitor = new MelviZaExpressionVisitor();
    return queryable.Provider.CreateQuery(visitor.Visit(queryable.Expression));
  }

  public static IQueryable<T> AsExpanded<T>(this IQueryable<T> queryable)
  {
    // The cast relies on the provider returning an IQueryable<T> for the rewritten expression.
    return (IQueryable<T>)((IQueryable)queryable).AsExpanded();
  }
}
