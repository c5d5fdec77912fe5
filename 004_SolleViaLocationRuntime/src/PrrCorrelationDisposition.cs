namespace SolleVia.Location.Runtime;

/// <summary>Outcome of registering a call or submitting a PRR record to the correlation index.</summary>
public enum PrrCorrelationDisposition
{
    /// <summary>The record is held until its call registers.</summary>
    Pending,

    /// <summary>Call and record were matched.</summary>
    Correlated,

    /// <summary>The record belongs to another route.</summary>
    RouteMismatch,

    /// <summary>The index is full.</summary>
    CapacityExceeded,

    /// <summary>Name the SIPY correlation service uses for <see cref="Correlated"/>.</summary>
    Completed = Correlated,

    /// <summary>Name the SIPY correlation service uses for <see cref="Pending"/>.</summary>
    Deferred = Pending,
}
