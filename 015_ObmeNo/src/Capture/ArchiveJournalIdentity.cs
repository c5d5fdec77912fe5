/*
 * Converts a gRPC archive bundle identity message to and from an immutable record holding the same
 * nine fields, copied one to one, so code can pass identities around as value-equal records and
 * turn them back into messages at the transport boundary.
 */
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

/// <summary>
/// C# projection of the archive journal identity.
/// </summary>
internal sealed record ArchiveJournalIdentity(
    int IdentityVersion,
    string TenantId,
    string Environment,
    string CaptureInstanceId,
    string SourceInstallationId,
    string RecordingId,
    long RecordingRevision,
    long ArchiveGeneration,
    string BundleId)
{
    /// <summary>
    /// Copies each message field positionally into the record constructor; the argument order must
    /// track the record's parameter order, since several adjacent fields share a type and a swap
    /// would still compile.
    /// </summary>
    public static ArchiveJournalIdentity From(ArchiveBundleIdentityProto value)
        => new(
            value.IdentityVersion,
            value.TenantId,
            value.Environment,
            value.CaptureInstanceId,
            value.SourceInstallationId,
            value.RecordingId,
            value.RecordingRevision,
            value.ArchiveGeneration,
            value.BundleId);

    /// <summary>
    /// Builds a fresh message from the record, so converting a record out and back with From yields
    /// a record equal by value to the first.
    /// </summary>
    public ArchiveBundleIdentityProto ToProto() => new()
    {
        IdentityVersion = IdentityVersion,
        TenantId = TenantId,
        Environment = Environment,
        CaptureInstanceId = CaptureInstanceId,
        SourceInstallationId = SourceInstallationId,
        RecordingId = RecordingId,
        RecordingRevision = RecordingRevision,
        ArchiveGeneration = ArchiveGeneration,
        BundleId = BundleId,
    };
}
