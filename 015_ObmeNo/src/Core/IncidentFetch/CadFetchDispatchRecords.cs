namespace ObmeNo.Core.IncidentFetch;

/// <summary>The runtime-issued authority for the manifest and artifacts.</summary>
public sealed record CadFetchUploadGrant(
    string Scope,
    DateTimeOffset ExpiresAt,
    long MaximumBytes,
    int MaximumArtifacts,
    string? UploadUrl = null,
    string? ObjectKey = null);

/// <summary>Immediate collector reply/control shape.</summary>
public sealed record CadFetchDispatchAccepted(bool Accepted, string? Reason = null);
