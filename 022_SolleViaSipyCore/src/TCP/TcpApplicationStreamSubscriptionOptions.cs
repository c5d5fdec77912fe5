namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// Represents configuration options for subscribing to a TCP application stream, including filtering, capacity, and an
/// overload handler.
/// </summary>
/// <param name="SubscriberId">A unique identifier assigned to the subscriber.</param>
/// <param name="Filter">The filter that specifies the subset of TCP application stream data the subscriber is interested in.</param>
/// <param name="OnOverload">An optional callback that is invoked when the subscriber exceeds the specified capacity.</param>
/// <param name="Capacity">The maximum number of messages that can be buffered for the subscriber. The default value
/// is 1024.</param>
public sealed record TcpApplicationStreamSubscriptionOptions(
    string SubscriberId,
    TcpApplicationStreamFilter Filter,
    Action<TcpApplicationStreamSubscriberOverload>? OnOverload = null,
    int Capacity = 1024);
