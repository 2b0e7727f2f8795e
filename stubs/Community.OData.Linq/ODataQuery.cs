// Stand-in for the NuGet package Community.OData.Linq, which no registry here serves: wraps an IQueryable<T>
// and applies OData $filter/$orderby text to it through System.Linq.Dynamic.Core.
using System.Collections;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace Community.OData.Linq;

public static class ODataLinqExtensions
{
    public static ODataQuery<T> OData<T>(this IQueryable<T> query, Action<ODataSettings>? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        var settings = new ODataSettings();
        configuration?.Invoke(settings);
        return new ODataQuery<T>(query, settings);
    }
}

public class ODataSettings
{
    public bool EnableCaseInsensitive { get; set; }
    public ODataResolverSettings Resolver { get; } = new();
}

public class ODataResolverSettings
{
    public bool EnableCaseInsensitive { get; set; }
}

/// <summary>
/// This stub offers only Filter, OrderBy and ToOriginalQuery; the real package also provides other
/// query options such as TopSkip and SelectExpand.
/// </summary>
public class ODataQuery<T> : IOrderedQueryable<T>
{
    // Names are resolved to exact property names by ODataParser, so Dynamic LINQ itself stays case-sensitive.
    private static readonly ParsingConfig Config = new() { IsCaseSensitive = true, UseParameterizedNamesInDynamicQuery = true };

    private readonly IQueryable<T> _query;
    private readonly ODataSettings _settings;

    internal ODataQuery(IQueryable<T> query, ODataSettings settings)
    {
        _query = query;
        _settings = settings;
    }

    private bool IgnoreCase => _settings.EnableCaseInsensitive || _settings.Resolver.EnableCaseInsensitive;

    public ODataQuery<T> Filter(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return this;
        var (predicate, values) = new ODataParser(filter, typeof(T), IgnoreCase).ParseFilter();
        return new ODataQuery<T>(_query.Where(Config, predicate, values), _settings);
    }

    public ODataQuery<T> OrderBy(string orderBy)
    {
        if (string.IsNullOrWhiteSpace(orderBy)) return this;
        var ordering = new ODataParser(orderBy, typeof(T), IgnoreCase).ParseOrderBy();
        return new ODataQuery<T>(_query.OrderBy(Config, ordering), _settings);
    }

    public IQueryable<T> ToOriginalQuery() => _query;

    public Type ElementType => _query.ElementType;
    public Expression Expression => _query.Expression;
    public IQueryProvider Provider => _query.Provider;
    public IEnumerator<T> GetEnumerator() => _query.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
