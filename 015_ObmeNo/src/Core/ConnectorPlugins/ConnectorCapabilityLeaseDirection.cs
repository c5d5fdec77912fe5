namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Names the two sides that may use a leased capability.
/// </summary>
internal enum ConnectorCapabilityLeaseDirection
{
    /// <summary>A connector generation provided a fresh-work capability.</summary>
    Provided,

    /// <summary>A connector generation acquired a capability it consumes.</summary>
    Acquired,
}
