namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Creates one independently owned SIPY I3 endpoint per provider generation.
/// </summary>
internal interface II3EndpointListenerFactory
{
    /// <summary>
    /// Each call returns a new listener that the caller owns and must dispose.
    /// </summary>
    II3EndpointListener Create();
}
