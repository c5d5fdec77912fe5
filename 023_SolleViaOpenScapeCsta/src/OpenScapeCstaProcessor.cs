/*
 * Turns reassembled TCP application bytes from two sources, CSTA streams and Agent Feed streams,
 * into recorder call snapshots and outcome diagnostics. Each source has its own stream processor
 * that frames records. CSTA records go through the XML parser and Agent Feed records through
 * OpenScapeAgentFeedParser, and both feed one shared call graph that holds call, transaction and
 * agent identity state. Every public method takes the same lock, so the stream processors and call
 * graph see one caller at a time. SweepExpired asks each component to drop expired state and
 * reports only the counts, never calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolleVia.Sipy.Core.TCP;

namespace SolleVia.OpenScape.Csta;

/// <summary>
/// Pure, thread-safe decoder/reducer from reassembled TCP application bytes to recorder call data.
/// Callers supply raw OpenScape application-stream members; this type contains no networking.
/// </summary>
public sealed class OpenScapeCstaProcessor
{
    /// <summary>
    /// Shared by both the CSTA path and the Agent Feed path, so agent identity applies only to
    /// calls the CSTA path already built.
    /// </summary>
    private readonly OpenScapeCstaCallGraph _callGraph;
    private readonly OpenScapeAgentFeedStreamProcessor _agentFeedStreams;
    private readonly OpenScapeCstaParser _parser;
    private readonly OpenScapeCstaStreamProcessor _streamProcessor;
    /// <summary>
    /// Guards all four components; any new public member that touches them must take this lock too.
    /// </summary>
    private readonly object _gate = new();

    public OpenScapeCstaProcessor(
        OpenScapeCstaProcessorOptions options,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Runs before any component is built, so invalid options throw ArgumentOutOfRangeException
        // and no partial processor exists.
        options.Validate();

        // One clock is passed to the call graph and both stream processors, so stream idle
        // timeouts and state TTLs are measured against the same time source.
        var time = timeProvider ?? TimeProvider.System;
        _callGraph = new OpenScapeCstaCallGraph(options, time);
        _agentFeedStreams = new OpenScapeAgentFeedStreamProcessor(options, time, 8192);
        _parser = new OpenScapeCstaParser(options.MaximumXmlDepth, options.MaximumRecordBytes);
        _streamProcessor = new OpenScapeCstaStreamProcessor(options, time, 8192);
    }

    /// <summary>
    /// Processes one TCP application-stream message. It may throw only for API misuse; malformed network data is
    /// reported as Malformed, without logging or rethrowing the offending payload.
    /// </summary>
    public OpenScapeCstaProcessingBatch Process(TcpApplicationStreamMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        lock (_gate)
        {
            var calls = new List<OpenScapeRecordingCallData>();
            var diagnostics = new List<OpenScapeCstaDiagnostic>();
            // Associations closed while framing are ended in the call graph before this message's
            // records are applied.
            var framed = _streamProcessor.Process(message);
            EndClosedAssociations(framed.ClosedAssociations);
            // A frame error yields one Malformed diagnostic, but any records already framed from
            // this message are still applied below.
            if (framed.Error is { } frameError)
            {
                diagnostics.Add(new OpenScapeCstaDiagnostic(
                    OpenScapeCstaOutcome.Malformed,
                    ToReason(frameError)));
            }

            foreach (var record in framed.Records)
                ProcessRecord(record, calls, diagnostics);

            return new OpenScapeCstaProcessingBatch(calls, diagnostics);
        }
    }

    /// <summary>
    /// Processes one OpenScape-Voice Agent Feed message. Malformed agent feed data is reported as a
    /// diagnostic; it can only apply over existing, independently-correlated VisibleCallID calls.
    /// </summary>
    public OpenScapeCstaProcessingBatch ProcessAgentFeed(TcpApplicationStreamMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        lock (_gate)
        {
            // Keyed by OriginalCallId, so a call touched by several observations appears once,
            // holding the result of the last one.
            var calls = new Dictionary<string, OpenScapeRecordingCallData>(StringComparer.Ordinal);
            // Diagnostics are aggregated by (outcome, reason, source) with a count, unlike
            // Process, which adds one diagnostic per record.
            var diagnostics = new Dictionary<(OpenScapeCstaOutcome, string, string), int>();
            var framed = _agentFeedStreams.Process(message);
            // The primary error, if any, comes first, and a null AdditionalErrors is treated as
            // empty.
            var errors = framed.Error is null
                ? framed.AdditionalErrors ?? []
                : [framed.Error, .. framed.AdditionalErrors ?? []];
            foreach (var errorReason in errors)
            {
                // Only the exact reason "agent_feed_stream_capacity" maps to CapacityRejected;
                // every other reason maps to Malformed.
                var outcome = errorReason == "agent_feed_stream_capacity"
                    ? OpenScapeCstaOutcome.CapacityRejected
                    : OpenScapeCstaOutcome.Malformed;
                var key = (outcome, errorReason, "agent_feed");
                // GetValueOrDefault starts a new key at 0, so two errors with the same reason
                // yield one diagnostic with Count 2.
                diagnostics[key] = diagnostics.GetValueOrDefault(key) + 1;
            }
            if (framed.Resynchronized > 0)
            {
                var key = (OpenScapeCstaOutcome.Decoded, "agent_feed_resynchronized", "agent_feed");
                // Set rather than incremented, because the stream processor already supplies the
                // total number of resynchronizations.
                diagnostics[key] = framed.Resynchronized;
            }
            // Scanning is reported only when this message carried bytes, so an empty message does
            // not add a diagnostic.
            if (framed.Resynchronizing && !message.Data.IsEmpty)
            {
                var key = (OpenScapeCstaOutcome.Ignored, "agent_feed_resync_scanning", "agent_feed");
                diagnostics[key] = 1;
            }
            foreach (var record in framed.Records)
            {
                foreach (var observation in OpenScapeAgentFeedParser.Parse(record))
                {
                    var result = _callGraph.ApplyAgentIdentity(observation);
                    var key = (ToPublicOutcome(result.Outcome), result.Reason, "agent_identity");
                    diagnostics[key] = diagnostics.GetValueOrDefault(key) + 1;
                    // Applied and Conflict results publish the call; Ignored, Duplicate and
                    // CapacityRejected produce only a diagnostic.
                    if (result.Call is not null &&
                        result.Outcome is OpenScapeCstaStateOutcome.Applied or OpenScapeCstaStateOutcome.Conflict)
                    {
                        calls[result.Call.OriginalCallId] = ToPublicCall(result.Call);
                    }
                }
            }

            var snapshots = diagnostics
                .Select(
                    pair =>
                        new OpenScapeCstaDiagnostic(pair.Key.Item1, pair.Key.Item2, pair.Key.Item3, pair.Value))
                .ToArray();
            return new OpenScapeCstaProcessingBatch(calls.Values.ToArray(), snapshots);
        }
    }

    /// <summary>Removes expired bounded state and closes idle streams without inventing agent identity.</summary>
    public OpenScapeCstaProcessingBatch SweepExpired()
    {
        lock (_gate)
        {
            var diagnostics = new List<OpenScapeCstaDiagnostic>();
            // Both stream sweeps run before the call graph sweep, so associations closed by idle
            // streams are ended first.
            var streams = _streamProcessor.SweepExpired();
            AddExpired(diagnostics, "agent_feed_stream_idle_timeout", _agentFeedStreams.SweepExpired());
            EndClosedAssociations(streams.ClosedAssociations);
            AddExpired(diagnostics, "stream_idle_timeout", streams.ExpiredStreams);
            var expired = _callGraph.SweepExpired();
            AddExpired(diagnostics, "call_state_ttl", expired.Calls);
            AddExpired(diagnostics, "recorder_call_state_ttl", expired.RecorderCalls);
            AddExpired(diagnostics, "transaction_ttl", expired.Transactions);
            AddExpired(diagnostics, "agent_identity_ttl", expired.PendingAgentIdentities);
            // Each AddExpired call adds a diagnostic only when its count is positive, so a sweep
            // with nothing expired returns an empty batch.
            return new OpenScapeCstaProcessingBatch([], diagnostics);
        }
    }

    public IReadOnlyList<OpenScapeRecordingCallData> GetActiveCalls()
    {
        // Snapshots are converted to public records inside the lock, so callers get copies built
        // from a consistent state.
        lock (_gate)
            return _callGraph.GetActiveCalls().Select(ToPublicCall).ToArray();
    }

    public bool TryGetCall(string providerCallId, out OpenScapeRecordingCallData? call)
    {
        // A null or whitespace id is treated as API misuse and throws instead of returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerCallId);
        lock (_gate)
        {
            // A successful lookup with a null snapshot is reported as not found.
            if (_callGraph.TryGetCall(providerCallId, out var snapshot) && snapshot is not null)
            {
                call = ToPublicCall(snapshot);
                return true;
            }

            call = null;
            return false;
        }
    }

    public OpenScapeCstaStateCounts GetCounts()
    {
        lock (_gate)
        {
            var counts = _callGraph.GetCounts();
            // Only call, recorder call and transaction counts are exposed.
            return new OpenScapeCstaStateCounts(
                counts.Calls,
                counts.RecorderCalls,
                counts.Transactions);
        }
    }

    /// <summary>
    /// Adds exactly one diagnostic per record and at most one call.
    /// </summary>
    private void ProcessRecord(
        OpenScapeCstaRecord record,
        ICollection<OpenScapeRecordingCallData> calls,
        ICollection<OpenScapeCstaDiagnostic> diagnostics)
    {
        var parsed = _parser.Parse(record);
        // A Decoded outcome without a message is handled as a failure, so the call graph never
        // receives a null message.
        if (parsed.Outcome != OpenScapeCstaParseOutcome.Decoded || parsed.Message is null)
        {
            var outcome = parsed.Outcome == OpenScapeCstaParseOutcome.Unsupported
                ? OpenScapeCstaOutcome.Unsupported
                : OpenScapeCstaOutcome.Malformed;
            // Unsupported records always use the event type "unsupported"; malformed ones keep the
            // parser's event type or fall back to "unknown".
            var eventType = outcome == OpenScapeCstaOutcome.Unsupported
                ? "unsupported"
                : parsed.EventType ?? "unknown";
            diagnostics.Add(new OpenScapeCstaDiagnostic(outcome, parsed.Reason, eventType));
            return;
        }

        var result = _callGraph.Apply(parsed.Message);
        diagnostics.Add(new OpenScapeCstaDiagnostic(
            ToPublicOutcome(result.Outcome),
            result.Reason,
            parsed.EventType ?? "unknown"));
        // Applied and Duplicate results publish the call here, while Conflict does not, which
        // differs from the Agent Feed path.
        var changedPublicCall = result.Outcome is OpenScapeCstaStateOutcome.Applied or OpenScapeCstaStateOutcome.Duplicate;
        if (result.Call is not null && changedPublicCall)
            calls.Add(ToPublicCall(result.Call));
    }

    private void EndClosedAssociations(IReadOnlyList<OpenScapeCstaAssociationScope>? associations)
    {
        // A null list means nothing closed.
        if (associations is null)
            return;
        foreach (var association in associations)
            _callGraph.EndAssociation(association);
    }

    private static void AddExpired(
        ICollection<OpenScapeCstaDiagnostic> diagnostics,
        string reason,
        int count)
    {
        if (count > 0)
        {
            diagnostics.Add(new OpenScapeCstaDiagnostic(
                OpenScapeCstaOutcome.Expired,
                reason,
                "unknown",
                count));
        }
    }

    /// <summary>
    /// Applied becomes Decoded; any state outcome not listed falls back to Ignored.
    /// </summary>
    private static OpenScapeCstaOutcome ToPublicOutcome(OpenScapeCstaStateOutcome outcome) => outcome switch
    {
        OpenScapeCstaStateOutcome.Applied => OpenScapeCstaOutcome.Decoded,
        OpenScapeCstaStateOutcome.Duplicate => OpenScapeCstaOutcome.Duplicate,
        OpenScapeCstaStateOutcome.Ignored => OpenScapeCstaOutcome.Ignored,
        OpenScapeCstaStateOutcome.Conflict => OpenScapeCstaOutcome.Conflict,
        OpenScapeCstaStateOutcome.CapacityRejected => OpenScapeCstaOutcome.CapacityRejected,
        _ => OpenScapeCstaOutcome.Ignored
    };

    /// <summary>
    /// When Metadata or JoiningDevice is null, every field drawn from it is null; the agent fields
    /// are set through the initializer.
    /// </summary>
    private static OpenScapeRecordingCallData ToPublicCall(OpenScapeCstaCallSnapshot call) =>
        new(
            call.OriginalCallId,
            call.RecorderCallId,
            call.JoiningDevice?.PrimaryNumber,
            call.JoiningDevice?.Ond,
            call.Metadata?.CallerNumber,
            call.Metadata?.CallerName,
            call.Metadata?.CalledNumber,
            call.Metadata?.QueueOrSkillName,
            call.Metadata?.CalledDisplayNumber,
            call.Metadata?.LastRedirectionNumber,
            call.Metadata?.LastRedirectionName,
            call.Metadata?.LastRedirectionDisplayNumber,
            call.Metadata?.NetworkCalledNumber,
            call.Metadata?.AgentExtension,
            call.Metadata?.LocalConnectionInfo,
            call.Metadata?.Direction,
            call.Metadata?.Cause,
            call.FirstObservedAt,
            call.LastObservedAt,
            call.Metadata?.EstablishedAt,
            call.CompletedAt)
        {
            AgentId = call.AgentId,
            AgentIdentityAmbiguous = call.AgentIdentityAmbiguous
        };

    /// <summary>
    /// Maps each frame error to a stable snake_case reason, and unlisted values to
    /// "unknown_frame_error".
    /// </summary>
    private static string ToReason(OpenScapeCstaFrameError error) => error switch
    {
        OpenScapeCstaFrameError.InvalidLength => "invalid_length",
        OpenScapeCstaFrameError.RecordTooLarge => "record_too_large",
        OpenScapeCstaFrameError.BufferLimit => "buffer_limit",
        OpenScapeCstaFrameError.InvalidTransactionToken => "invalid_transaction_token",
        OpenScapeCstaFrameError.UnexpectedStreamOffset => "unexpected_stream_offset",
        OpenScapeCstaFrameError.StreamIdleTimeout => "stream_idle_timeout",
        _ => "unknown_frame_error"
    };
}
