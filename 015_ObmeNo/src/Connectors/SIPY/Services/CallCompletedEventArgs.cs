using System;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Connectors.SIPY.Services
{
    /// <summary>
    /// Event args for Axon refinement - raised when an external position is resolved via I3/More Info.
    /// </summary>
    internal sealed record AssistExternalPositionResolvedEventArgs(SipyCallSession Session, long PositionId);

    /// <summary>
    /// Event args for CAD lifecycle notifications.
    /// </summary>
    public sealed record SipyCallLifecycleEventArgs(
        string SolleViaCallId,
        string ReferenceCallId,
        string CaptureId,
        long? PositionId,
        int? ConnectorId,
        string? ConnectorName,
        DateTime OccurredAtUtc,
        string? EndReason = null,
        DateTime? AnsweredAtUtc = null,
        DateTime? EndedAtUtc = null,
        string? Ani = null,
        string? Direction = null,
        string? TransferredFromCallId = null,
        string? TransferredToCallId = null,
        string? MatchedIdentifier = null)
    {
        /// <summary>
        /// Declared as an init property, not a positional parameter, so existing constructor calls
        /// keep compiling. When it is not set in an object initializer, it holds the enum's default
        /// value.
        /// </summary>
        public ConnectorCallLineType LineType { get; init; }
    }

    /// <summary>
    /// Event args for line type refinement notifications.
    /// Raised when a CGI-OPS-Caller-Type header confirms the initial inferred type.
    /// </summary>
    internal sealed record AssistLineTypeRefinementEventArgs(
        SipyCallSession Session,
        string CaptureId,
        string SolleViaCallId,
        string ReferenceCallId,
        ConnectorCallLineType LineType);
}
