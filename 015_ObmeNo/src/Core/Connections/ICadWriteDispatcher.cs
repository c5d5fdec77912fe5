/*
 * Declares four asynchronous CAD writeback operations: creating or updating an incident, and
 * adding a narrative or an attachment. Each is addressed by connector id and answers with a
 * CadWriteResponse.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.Connections
{
    /// <summary>
    /// CAD writeback dispatch entry. <see cref="CadWriteDispatcher"/> is the concrete implementation.
    /// </summary>
    public interface ICadWriteDispatcher
    {
        /// <summary>
        /// All four operations share one response type, so a caller reads the outcome the same way
        /// whatever the operation was.
        /// </summary>
        System.Threading.Tasks.Task<CadWriteResponse> CreateIncidentAsync(int connectorId, ConnectorCadCreateIncidentRequest request, CancellationToken cancellationToken);
        System.Threading.Tasks.Task<CadWriteResponse> UpdateIncidentAsync(int connectorId, ConnectorCadUpdateIncidentRequest request, CancellationToken cancellationToken);
        System.Threading.Tasks.Task<CadWriteResponse> AddNarrativeAsync(int connectorId, ConnectorCadNarrativeRequest request, CancellationToken cancellationToken);
        System.Threading.Tasks.Task<CadWriteResponse> AddAttachmentAsync(int connectorId, ConnectorCadAttachmentRequest request, CancellationToken cancellationToken);
    }
}
