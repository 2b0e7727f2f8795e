namespace MelviZa.Models;

/// <summary>
/// An entity keyed by a string Id of at most 32 characters.
/// </summary>
public interface IModel
{
    string Id { get; set; }
}

/// <summary>
/// An entity stamped with who created and last updated it, and when.
/// </summary>
public interface IAuditable
{
    DateTime Created { get; set; }
    string CreatedBy { get; set; }
    DateTime Updated { get; set; }
    string UpdatedBy { get; set; }
}

/// <summary>
/// An entity with an optimistic concurrency revision.
/// </summary>
public interface IVersioned
{
    long Revision { get; set; }
}
