using System.Collections.Concurrent;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Runs CAD write operations against a connector's write capability. Each
/// (connectorId, operation, operationId) is executed once by a shared worker task;
/// repeated requests await the same result, and a caller's cancellation only ends
/// that caller's wait. Settled lifecycles are retained for <see cref="Retention"/>
/// and pruned on later work.
/// </summary>
internal sealed class CadWriteDispatcher(
    ICadWriteConnectorDirectory connectors,
    TimeProvider time,
    Serilog.ILogger logger) : ICadWriteDispatcher
{
    /// <summary>
    /// Settled lifecycles older than this are dropped by Prune; until then a repeated operation id
    /// gets the stored response instead of a second vendor write.
    /// </summary>
    internal static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    /// <summary>
    /// Vendor messages longer than this are cut to this many characters before they reach the
    /// response.
    /// </summary>
    internal const int MaxMessageLength = 512;

    private static readonly CadWriteResponse NotSupported = new(
        StatusCodes.Status501NotImplemented,
        new CadWriteError("not_supported_by_vendor"));
    private static readonly CadWriteResponse Unavailable = new(
        StatusCodes.Status503ServiceUnavailable,
        new CadWriteError("cad_unavailable"));
    private static readonly CadWriteResponse OutcomeUnknown = new(
        StatusCodes.Status502BadGateway,
        new CadWriteError("outcome_unknown"));
    /// <summary>
    /// Vendor codes that match one of these agent-owned codes are replaced by the fallback, so a
    /// vendor can never pose as an agent-side condition.
    /// </summary>
    private static readonly HashSet<string> AgentErrorCodes = new(StringComparer.Ordinal)
    {
        "outcome_unknown",
        "not_supported_by_vendor",
        "invalid_request",
        "caller_not_authorized",
        "incident_not_found",
        "vendor_rejected",
        "cad_unavailable"
    };

    private readonly object _gate = new();
    private readonly Dictionary<string, Operation> _operations = new(StringComparer.Ordinal);

    public Task<CadWriteResponse> CreateIncidentAsync(
        int connectorId,
        ConnectorCadCreateIncidentRequest request,
        CancellationToken cancellationToken) =>
        RunAsync(connectorId, "create", request.OperationId, null, cancellationToken, async writer =>
        {
            // The vendor call ignores every caller token; the shared write runs to completion even
            // if all waiters give up, so the outcome is never half-known.
            var raw = await writer.CreateIncidentAsync(request, CancellationToken.None);
            // A reported success with neither an incident id nor a number can't be confirmed, so
            // it is downgraded to Unknown and answered as a 502.
            var outcome = raw.Outcome == ConnectorCadWriteOutcome.Succeeded &&
                string.IsNullOrWhiteSpace(raw.CadIncidentId) &&
                string.IsNullOrWhiteSpace(raw.IncidentNumber)
                    ? ConnectorCadWriteOutcome.Unknown : raw.Outcome;
            return new WriteResult(outcome, raw.ErrorCode, raw.Message,
                () => new CadCreateIncidentResponse(raw.CadIncidentId, raw.IncidentNumber, time.GetUtcNow()));
        });

    public Task<CadWriteResponse> UpdateIncidentAsync(
        int connectorId,
        ConnectorCadUpdateIncidentRequest request,
        CancellationToken cancellationToken) =>
        RunAsync(connectorId, "update", request.OperationId, request.CadIncidentId, cancellationToken, async writer =>
        {
            var raw = await writer.UpdateIncidentAsync(request, CancellationToken.None);
            // An update that claims success but names no changed field is treated as an
            // unconfirmed outcome.
            var outcome = raw.Outcome == ConnectorCadWriteOutcome.Succeeded &&
                (raw.UpdatedFields is null || raw.UpdatedFields.Count == 0)
                    ? ConnectorCadWriteOutcome.Unknown : raw.Outcome;
            return new WriteResult(outcome, raw.ErrorCode, raw.Message,
                () => new CadUpdateIncidentResponse(
                    raw.CadIncidentId ?? request.CadIncidentId,
                    raw.UpdatedFields,
                    time.GetUtcNow()));
        });

    public Task<CadWriteResponse> AddNarrativeAsync(
        int connectorId,
        ConnectorCadNarrativeRequest request,
        CancellationToken cancellationToken) =>
        RunAsync(connectorId, "narrative", request.OperationId, request.CadIncidentId ?? request.IncidentNumber, cancellationToken, async writer =>
        {
            var raw = await writer.AddNarrativeAsync(request, CancellationToken.None);
            // Narrative success carries no identifier to check, so the vendor outcome is taken as
            // is.
            return new WriteResult(raw.Outcome, raw.ErrorCode, raw.Message,
                () => new CadNarrativeResponse(raw.CadIncidentId ?? request.CadIncidentId, time.GetUtcNow()));
        });

    public Task<CadWriteResponse> AddAttachmentAsync(
        int connectorId,
        ConnectorCadAttachmentRequest request,
        CancellationToken cancellationToken) =>
        RunAsync(connectorId, "attachment", request.OperationId, request.CadIncidentId, cancellationToken, async writer =>
        {
            var raw = await writer.AddAttachmentAsync(request, CancellationToken.None);
            // An attachment success without a document id is downgraded to Unknown.
            var outcome = raw.Outcome == ConnectorCadWriteOutcome.Succeeded &&
                string.IsNullOrWhiteSpace(raw.DocumentId)
                    ? ConnectorCadWriteOutcome.Unknown : raw.Outcome;
            return new WriteResult(outcome, raw.ErrorCode, raw.Message,
                () => new CadAttachmentResponse(
                    raw.CadIncidentId ?? request.CadIncidentId,
                    raw.DocumentId,
                    time.GetUtcNow()));
        });

    private async Task<CadWriteResponse> RunAsync(
        int connectorId,
        string operation,
        string operationId,
        string? incident,
        CancellationToken cancellationToken,
        Func<ICadIncidentWriteCapability, Task<WriteResult>> write)
    {
        // The key joins connector, operation and id with newlines; the same operation id under
        // another operation or connector is a separate write.
        var key = string.Join(
            '\n',
            connectorId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            operation,
            operationId);
        TaskCompletionSource<CadWriteResponse>? started;
        Task<CadWriteResponse> shared;
        lock (_gate)
        {
            // Pruning runs only here, so expired entries linger until the next request arrives.
            Prune();
            if (_operations.TryGetValue(key, out var existing))
            {
                logger.Information("CAD {Operation} on connector {ConnectorId} repeated operation {OperationId}",
                    operation, connectorId, LogSafe.Value(operationId));
                shared = existing.Task;
            }
            else
            {
                // Continuations run asynchronously so SetResult in ExecuteAsync doesn't run
                // waiters' code while it still holds the flow.
                started = new TaskCompletionSource<CadWriteResponse>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // The entry is stored before the worker starts, so a concurrent duplicate under
                // the lock always finds it.
                _operations[key] = new Operation(started.Task);
                shared = started.Task;
                _ = Task.Run(() => ExecuteAsync(key, connectorId, operation, operationId,
                    incident, write, started));
            }
        }
        // Cancellation ends only this caller's wait; the shared task keeps running for the others.
        return await shared.WaitAsync(cancellationToken);
    }

    private async Task ExecuteAsync(
        string key,
        int connectorId,
        string operation,
        string operationId,
        string? incident,
        Func<ICadIncidentWriteCapability, Task<WriteResult>> write,
        TaskCompletionSource<CadWriteResponse> completion)
    {
        ICadIncidentWriteCapability? writer = null;
        (CadWriteResponse Response, bool Terminal, string Outcome) outcome;
        try
        {
            writer = connectors.FindActive(connectorId);
            // With no active writer, a configured connector answers 503 and an unconfigured one
            // 501; both are non-terminal so a retry can run again.
            outcome = writer is null
                ? connectors.IsConfigured(connectorId)
                    ? (Unavailable, false, "connector_unavailable")
                    : (NotSupported, false, "no_write_capability")
                : Map(await write(writer));
        }
        catch (Exception exception)
        {
            logger.Error("CAD {Operation} on connector {ConnectorId} failed for operation {OperationId}. Exception type: {ExceptionType}",
                operation, connectorId, LogSafe.Value(operationId), exception.GetType().FullName);
            // An exception before a writer was found means nothing was sent; after that the vendor
            // may have acted, so the result is a terminal 502.
            outcome = writer is null
                ? (Unavailable, false, "connector_unavailable")
                : (OutcomeUnknown, true, "connector_error");
        }

        logger.Information("CAD {Operation} on connector {ConnectorId} for incident {IncidentId}, operation {OperationId}: {Outcome}",
            operation, connectorId, LogSafe.Value(incident), LogSafe.Value(operationId), outcome.Outcome);

        lock (_gate)
        {
            // Terminal outcomes keep their entry stamped for retention; non-terminal ones are
            // removed so the same operation id may be tried again.
            if (outcome.Terminal && _operations.TryGetValue(key, out var current))
                _operations[key] = current with { CompletedAt = time.GetTimestamp() };
            else
                _operations.Remove(key);
        }
        // The result is set only after the map is updated, so a waiter that retries at once sees
        // the new state.
        completion.SetResult(outcome.Response);
    }

    private static (CadWriteResponse Response, bool Terminal, string Outcome) Map(
        WriteResult result)
    {
        // A vendor code is passed through only if it is 1 to 64 characters of lowercase ASCII
        // letters, digits or underscores and not agent-owned; otherwise the fallback is used.
        string Code(string fallback) =>
            result.ErrorCode is { Length: > 0 and <= 64 } code &&
            code.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_') &&
            !AgentErrorCodes.Contains(code)
                ? code : fallback;
        string? message = result.Message is { Length: > MaxMessageLength } raw
            ? raw[..MaxMessageLength]
            : result.Message;

        return result.Outcome switch
        {
            ConnectorCadWriteOutcome.Succeeded =>
                (new CadWriteResponse(StatusCodes.Status200OK, result.Success()), true, "succeeded"),
            ConnectorCadWriteOutcome.NotFound =>
                (new CadWriteResponse(StatusCodes.Status404NotFound,
                    new CadWriteError(Code("incident_not_found"), message)), true, "not_found"),
            ConnectorCadWriteOutcome.Rejected =>
                (new CadWriteResponse(StatusCodes.Status422UnprocessableEntity,
                    new CadWriteError(Code("vendor_rejected"), message)), true, "rejected"),
            ConnectorCadWriteOutcome.Unavailable =>
                (new CadWriteResponse(StatusCodes.Status503ServiceUnavailable,
                    new CadWriteError(Code("cad_unavailable"), message)), false, "unavailable"),
            ConnectorCadWriteOutcome.NotSupported =>
                (NotSupported, false, "not_supported"),
            _ => (new CadWriteResponse(StatusCodes.Status502BadGateway,
                    new CadWriteError("outcome_unknown", message)), true, "unknown")
        };
    }

    private void Prune()
    {
        // Iterates a copy because entries are removed while looping.
        foreach (var (key, operation) in _operations.ToList())
            if (operation.CompletedAt is { } completed &&
                time.GetElapsedTime(completed) > Retention)
                _operations.Remove(key);
    }

    private sealed record WriteResult(
        ConnectorCadWriteOutcome Outcome,
        string? ErrorCode,
        string? Message,
        Func<object> Success);

    private sealed record Operation(Task<CadWriteResponse> Task)
    {
        /// <summary>
        /// Null while the write is in flight; such entries are never pruned.
        /// </summary>
        public long? CompletedAt { get; init; }
    }
}
