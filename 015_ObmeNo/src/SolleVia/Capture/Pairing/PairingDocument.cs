namespace SolleVia.Capture.Pairing;

/// <summary>
/// The public pairing file one installation exports and the other approves: its identity, the
/// delivery address (Capture only) and its issuer certificate (base64 DER) with that
/// certificate's fingerprint.
/// </summary>
public sealed record PairingDocument(
    int Version,
    string Application,
    Guid InstanceId,
    string Reference,
    string? Endpoint,
    string Certificate,
    string Fingerprint);
