namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// Represents information about a overload on a TCP application stream, including the affected subscriber, the current
/// queue depth, and the configured capacity.
/// </summary>
/// <param name="SubscriberId">A unique identifier assigned to the subscriber.</param>
/// <param name="QueueDepth">The current number of items waiting in the subscriber's message queue.</param>
/// <param name="Capacity">The maximum number of items the subscriber's message queue can hold before overload occurs.</param>
public sealed record TcpApplicationStreamSubscriberOverload(
    string SubscriberId,
    int QueueDepth,
    int Capacity);
