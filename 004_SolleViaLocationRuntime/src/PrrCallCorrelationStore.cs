
namespace SolleVia.Location.Runtime;

/// <summary>Bounds and TTLs for the in-memory PRR correlation index.</summary>
public sealed class PrrCallCorrelationOptions
{
    /// <summary>Maximum retention for one PRR awaiting an active call.</summary>
    public TimeSpan PendingRecordRetention { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Maximum retention for active-call idempotency after completion.</summary>
    public TimeSpan CompletedCallRetention { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Maximum retained distinct PRR references awaiting active calls.</summary>
    public int MaximumPendingRecords { get; init; } = 10_000;

    /// <summary>Maximum retained PRRs awaiting one active call.</summary>
    public int MaximumPendingLocationsPerCall { get; init; } = 256;

    /// <summary>Maximum retained calls, including recently completed idempotency state.</summary>
    public int MaximumCalls { get; init; } = 10_000;

    /// <summary>
    /// Zero or negative retention times and limits are rejected up front, so the index never
    /// receives a bound that expires or evicts immediately.
    /// </summary>
    internal void Validate()
    {
        if (PendingRecordRetention <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(PendingRecordRetention));
        if (CompletedCallRetention <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(CompletedCallRetention));
        if (MaximumPendingRecords <= 0) throw new ArgumentOutOfRangeException(nameof(MaximumPendingRecords));
        if (MaximumPendingLocationsPerCall <= 0) throw new ArgumentOutOfRangeException(nameof(MaximumPendingLocationsPerCall));
        if (MaximumCalls <= 0) throw new ArgumentOutOfRangeException(nameof(MaximumCalls));
    }
}

/// <summary>
/// Admits the returned Axon PRR and returns it only when its native MessageID is
/// already owned by the supplied active call. Unmatched PRRs remain pending by
/// CNC id so that a caller may acknowledge them without returning the PRR.
/// </summary>
public sealed class PrrCallCorrelationStore
{
    private readonly PrrCorrelationIndex<LocationCallContext> _index;
    private readonly PrrCallCorrelationOptions _options;

    /// <summary>Initializes a store.</summary>
    public PrrCallCorrelationStore(
        PrrCallCorrelationOptions? options = null,
        TimeProvider? timeProvider = null)
    {
        _options = options ?? new();
        _options.Validate();
        // Keys are compared ordinally, so correlation ids differing only in case are treated as
        // distinct calls.
        _index = new(_options, timeProvider, StringComparer.Ordinal);
    }

    /// <summary>Number of retained pending records.</summary>
    public int PendingCount => _index.PendingCount;

    /// <summary>Number of retained call records.</summary>
    public int CallCount => _index.CallCount;

    /// <summary>Registers a call or idempotent redelivery.</summary>
    public PrrCorrelationResult RegisterCall(LocationCallContext call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // A redelivered registration that carries a completion time is still stored as an active
        // call; completion is set only through CompleteCall.
        var normalized = call with { CompletedAtUtc = null };
        return Map(_index.RegisterRetainingPending(
            Scope(call.Route),
            call.CorrelationId,
            normalized));
    }

    /// <summary>Moves a pending non-match to non-firing acknowledgement state.</summary>
    internal bool AcknowledgePending(LocationCallContext call, AxonPrrRecord record)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(record);
        return _index.AcknowledgePending(Scope(call.Route), call.CorrelationId, record);
    }

    internal IReadOnlyList<(LocationCallContext Call, AxonPrrRecord Record)> GetCorrelatedPending() =>
        _index.GetCorrelatedPending();

    /// <summary>Moves a call into bounded idempotency retention.</summary>
    public bool CompleteCall(LocationCallContext call, DateTimeOffset completedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The expiry is derived from this value, so an unset time would give a meaningless
        // deadline. A completion at t with the default one-minute retention expires at t + 1 min.
        if (completedAtUtc == default)
        {
            throw new ArgumentException("Completion time is required.", nameof(completedAtUtc));
        }

        var completed = call with { CompletedAtUtc = completedAtUtc };
        // The completed record replaces the existing one only when both the route and the
        // reference id match. Otherwise the existing record is left unchanged and false is
        // returned.
        return _index.TryReplace(
            Scope(call.Route),
            call.CorrelationId,
            existing => existing.Route == call.Route
                && string.Equals(existing.ReferenceCallId, call.ReferenceCallId, StringComparison.Ordinal),
            completed,
            completedAtUtc + _options.CompletedCallRetention);
    }

    /// <summary>Correlates a decoded PRR without accepting a route-mismatched row.</summary>
    public PrrCorrelationResult Submit(LocationRoute route, AxonPrrRecord record)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(record);

        // The CNC id is compared case-insensitively here, while index keys use ordinal comparison.
        if (!string.Equals(route.CncId, record.CncId, StringComparison.OrdinalIgnoreCase))
        {
            return new(PrrCorrelationDisposition.RouteMismatch, null, record);
        }

        var result = _index.Submit(Scope(route), record.XCallId, record);
        var call = result.Value;
        // A call found under the same scope but bound to a different route is reported as a route
        // mismatch and never returned.
        if (call is not null && call.Route != route)
        {
            return new(PrrCorrelationDisposition.RouteMismatch, null, record);
        }

        return Map(result);
    }

    /// <summary>Attempts to resolve an exact call identifier.</summary>
    public bool TryResolve(LocationRoute route, string correlationId, out LocationCallContext? call)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);

        // The route is compared again after lookup, so a scope match alone does not expose another
        // route's call.
        if (_index.TryGet(Scope(route), correlationId, out var context) && context.Route == route)
        {
            call = context;
            return true;
        }

        call = null;
        return false;
    }

    /// <summary>Removes all retained state belonging to a configuration revision or tenant retirement.</summary>
    public void RemoveRoute(LocationRoute route)
    {
        ArgumentNullException.ThrowIfNull(route);
        // Active, completed and pending state for the route are all dropped together because they
        // share the scope key.
        _index.RemoveScope(Scope(route));
    }

    /// <summary>Removes expired active-call and pending-record state.</summary>
    public int CleanupExpired() => _index.CleanupExpired();

    private static PrrCorrelationResult Map(PrrCorrelationIndexResult<LocationCallContext> result) =>
        new(result.Disposition, result.Value, result.Record);

    /// <summary>
    /// Each part is length-prefixed so different splits cannot collide. For example, route "ab"
    /// with tenant "c" gives "2:ab1:c…", and route "a" with tenant "bc" gives "1:a2:bc…".
    /// </summary>
    private static string Scope(LocationRoute route) =>
        $"{route.RouteId.Length}:{route.RouteId}{route.TenantId.Length}:{route.TenantId}{route.CncId.Length}:{route.CncId}";
}
