namespace SolleVia.Sipy.Runtime.Metadata;

/// <summary>
/// A parsed i3 log event.
/// </summary>
public sealed record I3LogEvent(
	string Timestamp,
	string EventType,
	string? CallIdentifier,
	string? IncidentIdentifier,
	string? Agent,
	string? AgencyOrElement,
	string? TenantGroup,
	string? OperatorId,
	string? Workstation,
	string? AgentRole,
	string? Uri,
	string? MediaLabel,
	string? TransferTarget,
	string? TransferTargetName,
	string? TransferMethod,
	string? TransferReason,
	string? Ani,
	string? Dnis,
	string? CallerName,
	string? CallType,
	string? SignallingType,
	string? ResponseCode,
	string? DisconnectReason,
	string? RawXml,
	string? HeldResponseXml        = null,
	// Routing events
	string? RouteRule              = null,
	string? RouteRuleName          = null,
	string? RouteReason            = null,
	string? RouteAttempt           = null,
	string? RoutePriority          = null,
	string? RouteUri               = null,
	// Voice QoS sequence elements
	I3VoiceQos? VoiceQos           = null,
	// CDR events
	string? CdrStartTime           = null,
	string? CdrPresentedTime       = null,
	string? CdrAnsweredTime        = null,
	string? CdrEndTime             = null,
	string? CdrTransferTime        = null,
	string? CdrJobNumber           = null,
	string? CdrExternalTransferAttempts = null
);
