namespace MelviZa.Collections;

/// <summary>
/// A list of query results.
/// </summary>
public class Cursor<T> : List<T>
{
    public Cursor()
    {
    }

    public Cursor(IEnumerable<T> items) : base(items)
    {
    }
}
