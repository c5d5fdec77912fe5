/*
 * Per-call policy that decides whether a call uses the source CDR and opens CDR operations for it.
 */
namespace SolleVia.DataAgent.ConnectorContracts;

public interface IConnectorCallCdrPolicy
{
    bool UsesSourceCdr(ConnectorCdrCall call, ConnectorCdrPlatformMetadata? metadata = null);

    ValueTask<IConnectorCallCdrOperation> BeginAsync(
        ConnectorCdrCall call,
        ConnectorCdrPlatformMetadata? metadata = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Defaults to BeginAsync with the same arguments, so implementers override it only when
    /// completion needs different handling.
    /// </summary>
    ValueTask<IConnectorCallCdrOperation> BeginCompletionAsync(
        ConnectorCdrCall call,
        ConnectorCdrPlatformMetadata? metadata = null,
        CancellationToken cancellationToken = default)
        => BeginAsync(call, metadata, cancellationToken);
}
