using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Runtime;

/// <summary>Deterministic disposition returned by a runtime adapter signal.</summary>
public readonly record struct SipyProcessingResult(
    SipyCallKey Call,
    SipyProcessingDisposition Disposition);

/// <summary>Runtime status suitable for health reporting and tests.</summary>
public sealed record SipyRuntimeStatus(
    bool AcceptingNewCalls,
    IReadOnlyList<SipyActiveCallStatus> ActiveCalls);

/// <summary>Bounded status for one active call.</summary>
public sealed record SipyActiveCallStatus(
    SipyCallKey Call,
    long LastLifecycleSequence,
    DateTimeOffset? LastMediaAt);
