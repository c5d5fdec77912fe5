/*
 * Turns correlated i3 log events into a call metadata patch for SIPREC calls, either pushing it
 * into a live session or returning it on request. Both paths fetch events from the correlation
 * service and flatten them into a key/value map in BuildPatch. BindParticipants then swaps
 * placeholder participant keys for the real participant ids of the call context. Caller data is
 * projected from all events, while call-taker data is projected only from "Answer" events.
 */
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Owns vendor-specific i3 metadata interpretation for SIPY sessions.
/// </summary>
internal sealed class I3CallMetadataProvider : ICallMetadataProvider
{
    public const string ProviderName = "i3";
    /// <summary>
    /// Placeholder keys stand in for participants until BindParticipants maps them to real source
    /// participant ids.
    /// </summary>
    private const string CallerParticipantKey = "__i3_caller__";
    private const string CallTakerParticipantKey = "__i3_call_taker__";

    private readonly IAssistSessionBridge _sessionBridge;
    private readonly I3CorrelationService _correlationService;
    private readonly string _aniSource;

    public I3CallMetadataProvider(IAssistSessionBridge sessionBridge, I3CorrelationService correlationService, string aniSource = "auto")
    {
        ArgumentNullException.ThrowIfNull(sessionBridge);
        ArgumentNullException.ThrowIfNull(correlationService);

        _sessionBridge = sessionBridge;
        _correlationService = correlationService;
        // Trimmed and lowercased, so " Auto " and "auto" select the same ANI source in the
        // projector.
        _aniSource = aniSource.Trim().ToLowerInvariant();
    }

    public string Name => ProviderName;

    public void ApplyToSession(SipyCallSession session)
    {
        // A null session, a null context or a capture id not starting with "siprec:" returns
        // without touching the session.
        if (session?.CallContext is not { CaptureId: var captureId } context ||
            !captureId.StartsWith("siprec:", StringComparison.Ordinal))
        {
            return;
        }

        var events = _correlationService.GetMetadataEvents(context, session.I3CallIdentifier);
        var patch = BuildPatch(events, context.RecordedMediaId);
        if (patch is null)
        {
            return;
        }

        // The patch is rebound to this call's participants before being merged into the context,
        // and the enriched context is pushed to the bridge.
        var enriched = context.ApplyMetadata(BindParticipants(patch, context), context);

        _sessionBridge.UpdateSession(enriched);
    }

    public ValueTask<CallMetadataResult> ResolveAsync(CallMetadataContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // No i3 call identifier is passed here, so correlation rests on the structural context
        // alone.
        var patch = BuildPatch(_correlationService.GetMetadataEvents(context.StructuralContext, null), context.StructuralContext.RecordedMediaId);
        if (patch is null)
        {
            // Missing metadata yields an unavailable result rather than an exception, so callers
            // can go on with structural data.
            return ValueTask.FromResult(CallMetadataResult.Unavailable(Name, "No correlated i3 metadata is available yet; continuing with structural SIPREC metadata."));
        }

        var boundPatch = BindParticipants(patch, context.StructuralContext);
        return ValueTask.FromResult(new CallMetadataResult(Name, boundPatch, true, null));
    }

    private CallMetadataPatch? BuildPatch(IReadOnlyCollection<I3LogEvent> events, string? recordedMediaId)
    {
        var sharedMetadataEvents = events.Select(I3EventListener.ToSharedEvent).ToArray();
        var metadata = I3MetadataProjector.Project(sharedMetadataEvents, recordedMediaId, _aniSource);
        if (metadata is null)
        {
            return null;
        }

        // The case-insensitive copy makes lookups such as "i3.ani" match whatever casing the
        // projector produced.
        var metadataWithSource = new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);
        var globalAni = metadataWithSource.GetValueOrDefault("i3.ani");
        var participants = new Dictionary<string, CallMetadataParticipantPatch>(StringComparer.Ordinal);

        // Any one of ANI, caller name or DNIS creates the caller entry, whose attributes keep only
        // those three keys; for example, metadata {i3.ani=100, i3.agent=x} gives a caller with ANI
        // 100, a null name and attributes {i3.ani=100}.
        if (metadataWithSource.ContainsKey("i3.ani") ||
            metadataWithSource.ContainsKey("i3.caller_name") ||
            metadataWithSource.ContainsKey("i3.dnis"))
        {
            participants[CallerParticipantKey] = new CallMetadataParticipantPatch(
                CallerParticipantKey,
                globalAni,
                metadataWithSource.GetValueOrDefault("i3.caller_name"),
                null,
                metadataWithSource
                    .Where(pair => pair.Key is "i3.ani" or "i3.dnis" or "i3.caller_name")
                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                null);
        }

        var answeredMetadataEvents = sharedMetadataEvents
            .Where(evt => string.Equals(evt.EventType, "Answer", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // If projecting the Answer events yields null, the patch has no call-taker entry.
        if (I3MetadataProjector.Project(answeredMetadataEvents, recordedMediaId, _aniSource) is { } agentMetadata)
        {
            participants[CallTakerParticipantKey] = new CallMetadataParticipantPatch(
                CallTakerParticipantKey,
                null,
                agentMetadata.GetValueOrDefault("i3.agent"),
                null,
                agentMetadata
                    .Where(pair => pair.Key is "i3.agent" or "i3.workstation" or "i3.operator_id" or "i3.tenant_group" or "i3.agent_role" or "i3.uri")
                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                null);
        }

        return new CallMetadataPatch(false, metadataWithSource, participants);
    }

    internal static CallMetadataPatch BindParticipants(CallMetadataPatch patch, SipyCallContext context)
    {
        // With neither placeholder present, the patch is returned as is and no copy is made.
        if (!patch.Participants.ContainsKey(CallerParticipantKey) &&
            !patch.Participants.ContainsKey(CallTakerParticipantKey))
        {
            return patch;
        }

        // The dictionary is copied, so the participants of the incoming patch are left unchanged.
        var participants = new Dictionary<string, CallMetadataParticipantPatch>(patch.Participants, StringComparer.Ordinal);
        Rebind(CallerParticipantKey, context.Caller);
        Rebind(CallTakerParticipantKey, context.CallTaker);

        return patch with { Participants = participants };

        void Rebind(string sentinel, SipyCallParticipantContext? participant)
        {
            // The placeholder is removed even when the context has no matching participant, so an
            // unbound placeholder is dropped. With a caller id of "p1", the entry moves to key
            // "p1", replacing any entry already there.
            if (!participants.Remove(sentinel, out var candidate) || participant is null)
            {
                return;
            }

            participants[participant.SourceParticipantId] =
                candidate with { SourceParticipantId = participant.SourceParticipantId };
        }
    }
}
