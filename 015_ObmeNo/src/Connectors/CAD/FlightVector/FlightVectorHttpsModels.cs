/*
 * Immutable records that report a connector's certificate and listener status, and the outcome of
 * an HTTPS test as ordered steps.
 */
namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>
/// The nullable leaf and root fields let status be reported before any certificate exists.
/// </summary>
public sealed record FlightVectorCertificateStatusResponse(
    int ConnectorId,
    string Mode,
    string EndpointUrl,
    bool Supported,
    bool Prepared,
    bool Ready,
    bool ListenerRunning,
    string Message,
    string? EndpointAddress,
    string? LeafSubject,
    string? LeafFingerprint,
    DateTimeOffset? LeafNotBefore,
    DateTimeOffset? LeafNotAfter,
    bool RenewalDue,
    string? RootFingerprint,
    DateTimeOffset? RootNotAfter,
    string TrustStoreInstructions);

public sealed record FlightVectorHttpsTestResponse(
    bool Success,
    string Summary,
    IReadOnlyList<FlightVectorHttpsTestStep> Steps);

/// <summary>
/// Each step carries its own success flag, apart from the overall Success on the test response.
/// </summary>
public sealed record FlightVectorHttpsTestStep(
    string Key,
    string Label,
    bool Success,
    string Detail);
