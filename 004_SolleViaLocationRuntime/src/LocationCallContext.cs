using System.Text.Json.Serialization;

namespace SolleVia.Location.Runtime;

/// <summary>Stable call identity and route-ownership evidence.</summary>
public sealed record LocationCallContext
{
    private readonly LocationRoute route;
    private readonly string correlationId;
    private readonly string referenceCallId;
    private readonly string? solleViaCallId;
    private readonly string? ani;
    private readonly long? positionId;
    private readonly DateTimeOffset? completedAtUtc;

    /// <summary>Initializes an immutable call context.</summary>
    public LocationCallContext(
        LocationRoute route,
        string correlationId,
        string referenceCallId,
        string? solleViaCallId,
        string? ani,
        long? positionId,
        DateTimeOffset? completedAtUtc = null)
    {
        // The route, correlation id and reference id are required; whitespace-only ids are
        // rejected, not stored as empty strings.
        ArgumentNullException.ThrowIfNull(route);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(referenceCallId);

        this.route = route;
        // Ids are stored trimmed, so " A1 " and "A1" resolve to the same call under the store's
        // ordinal lookup.
        this.correlationId = correlationId.Trim();
        this.referenceCallId = referenceCallId.Trim();
        // Blank optional values become null rather than empty strings.
        SolleViaCallId = Optional(solleViaCallId);
        Ani = Optional(ani);
        PositionId = positionId;
        CompletedAtUtc = completedAtUtc;
    }

    /// <summary>Trusted route that owns the call.</summary>
    [JsonIgnore]
    public LocationRoute Route => route;

    /// <summary>SolleVia PRR correlation identifier.</summary>
    public string CorrelationId => correlationId;

    /// <summary>Stable per-route Axon PRR reference carried as a native string in MessageID.</summary>
    public string ReferenceCallId => referenceCallId;

    /// <summary>SolleVia call identifier when SolleVia includes it.</summary>
    public string? SolleViaCallId
    {
        get => solleViaCallId;
        // Values set through init, including via a with expression, are stored as given and are
        // not trimmed or blank-normalized like constructor arguments.
        init => solleViaCallId = value;
    }

    /// <summary>ANI update bound by the call adapter.</summary>
    public string? Ani
    {
        get => ani;
        init => ani = value;
    }

    /// <summary>Optional SolleVia position identifier.</summary>
    public long? PositionId
    {
        get => positionId;
        init => positionId = value;
    }

    /// <summary>UTC timestamp at which the call ended.</summary>
    public DateTimeOffset? CompletedAtUtc
    {
        get => completedAtUtc;
        init => completedAtUtc = value;
    }

    private static string? Optional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
