namespace ObmeNo.Core;

/// <summary>
/// Declares that an implementation is owned by one bundle, provider generation,
/// or another named dependency scope.
/// </summary>
/// <remarks>
/// The hosted application uses this marker to keep generation-owned dependency
/// lifetimes explicit while still registering the concrete service for container
/// construction.
/// </remarks>
public interface IScopedDependency
{
    /// <summary>
    /// Gets the identifier of the scope that owns the dependency.
    /// </summary>
    string Scope { get; }
}
