/*
 * Supplies one shared policy for calls that no external CDR source owns. Its operations report
 * SourceOwned as false, ignore platform identity and metadata updates, and reject any attempt to
 * register a source identity.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleVia.DataAgent.ConnectorContracts;

public static class ConnectorCallCdrPolicies
{
    public static IConnectorCallCdrPolicy Generated { get; } = new GeneratedPolicy();

    private sealed class GeneratedPolicy : IConnectorCallCdrPolicy
    {
        public bool UsesSourceCdr(
            ConnectorCdrCall call,
            ConnectorCdrPlatformMetadata? metadata = null)
        {
            return false;
        }

        public ValueTask<IConnectorCallCdrOperation> BeginAsync(
            ConnectorCdrCall call,
            ConnectorCdrPlatformMetadata? metadata = null,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before the operation is created, so a cancelled token throws
            // instead of returning an operation.
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult<IConnectorCallCdrOperation>(new GeneratedOperation());
        }
    }

    private sealed class GeneratedOperation : IConnectorCallCdrOperation
    {
        public bool SourceOwned => false;

        public ValueTask RegisterSourceIdentityAsync(
            string aniNumber,
            CancellationToken cancellationToken = default)
        {
            // The failure comes back as a faulted ValueTask rather than being thrown
            // synchronously, so callers see it when they await the result.
            return ValueTask.FromException(
                new InvalidOperationException("No external CDR source owns this call."));
        }

        public void ConfirmPlatformIdentity(string platformCallId)
        {
        }

        public void UpdatePlatformMetadata(ConnectorCdrPlatformMetadata metadata)
        {
        }

        public void Dispose()
        {
        }
    }
}
