namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// The exception that is thrown when a subscriber to a TCP application stream is overloaded.
/// </summary>
public sealed class TcpApplicationStreamSubscriberOverloadedException : InvalidOperationException
{
    /// <summary>
    /// Gets the details of the subscriber overload event.
    /// </summary>
    public TcpApplicationStreamSubscriberOverload Overload { get; }

    public TcpApplicationStreamSubscriberOverloadedException(TcpApplicationStreamSubscriberOverload overload)
        : base($"TCP application stream subscriber '{overload.SubscriberId}' overloaded: {overload.QueueDepth} of {overload.Capacity} queued.")
    {
        Overload = overload;
    }
}
