/*
 * Contracts for the SIPY call pipeline. They cover events for external positions, line-type
 * refinement and call completion, metadata providers, SIPREC call and media routing, CDR
 * recording, and enums for queue writes, mixing, recording mode and participant role.
 */
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using SolleVia.Sipy.Core.SipRec.Contracts;
using SipRecCallEvent = SolleVia.Sipy.Core.SipRec.Contracts.SipRecCallEvent;
using SipRecMediaFrame = SolleVia.Sipy.Core.SipRec.Contracts.SipRecMediaFrame;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.Services;

internal interface IAssistExternalPositionSource
{
    event EventHandler<AssistExternalPositionResolvedEventArgs> ExternalPositionResolved;
}

internal interface IAssistLineTypeRefinementSource
{
    event EventHandler<AssistLineTypeRefinementEventArgs> LineTypeRefined;
}

internal interface IAssistTerminalCallLifecycle
{
    /// <summary>
    /// The lifetime argument is optional here but required by ForgetSourceCompletion, so a
    /// completion marked without one has no lifetime to pass when forgetting it.
    /// </summary>
    void MarkSourceTerminalCompletion(string captureId, object? sourceLifetime = null);

    void ForgetSourceCompletion(string captureId, object sourceLifetime);

    event EventHandler<SipyCallLifecycleEventArgs> TerminalCallCompleted;
}

internal interface ICallMetadataProvider
{
    string Name { get; }

    /// <summary>
    /// Returns a ValueTask and takes a token, so a provider may complete synchronously or be
    /// cancelled.
    /// </summary>
    ValueTask<CallMetadataResult> ResolveAsync(CallMetadataContext context, CancellationToken cancellationToken);
}

public interface ICdrCollectionService
{
    Task RecordCallStartAsync(CallDetailRecordDto cdr, CancellationToken ct = default);

    Task RecordCallEndAsync(CallDetailRecordDto cdr, CancellationToken ct = default);
}

internal interface IDirectSipRecCallHandler
{
    ValueTask HandleAsync(SipRecCallEvent callEvent, CancellationToken cancellationToken);
}

internal interface IDirectSipRecMediaRouter : IDisposable
{
    void RegisterOrUpdate(SipyCallSession session, SipyCallContext callContext);

    void Route(SipRecMediaFrame frame);
}

internal interface IDirectSipRecRtpRouter
{
    void RouteDirectMediaFrame(DirectSipRecRouteDescriptor route, SipRecMediaFrame frame);
}

internal interface ILanguageLineTransferNotificationSink
{
    bool TryEnqueue(LanguageLineTransferAttemptNotification notification);
}

internal interface IPlatformCallStartFailureSource
{
    event EventHandler<SipyCallLifecycleEventArgs> PlatformCallStartFailed;
}

internal interface IWireCallMetadataProvider
{
    event EventHandler<WireCallPositionChangedEventArgs> PositionChanged;

    void PrepareSession(SipyCallSession session);

    void OnSessionConfirmed(SipyCallSession session);

    bool CompleteSessionWithoutMetadata(SipyCallSession session);
}

/// <summary>
/// Four possible results of a transfer-queue write; Enqueued is the default (0).
/// </summary>
internal enum LanguageLineTransferQueueWriteResult
{
    Enqueued,
    Replaced,
    Full,
    Completed,
}

public enum MixStrategy
{
    Average,
    Clamp,
}

/// <summary>
/// Only Mono is declared.
/// </summary>
public enum RecordingMode
{
    Mono,
}

/// <summary>
/// Unknown is the default (0), so an unset role reads as Unknown.
/// </summary>
public enum SipyCallParticipantRole
{
    Unknown,
    Caller,
    CallTaker,
    Supervisor,
    ConferencedParty,
    Controller,
}

/// <summary>The platform position a call participant sits at.</summary>
public sealed record CallParticipantPosition(long PositionId);
