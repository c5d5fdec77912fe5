using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Contract for the CAD-side write-back connector surface: the verbs Connection Hub
/// invokes to create, amend, or annotate an incident on a CAD the connector already polls
/// read-only.
/// </summary>
/// <remarks>
/// Each call is independent — a "create" and a follow-up "update" for the same logical
/// incident are two separate calls correlated by an identifier the connector gets back
/// from the first.
/// </remarks>
public interface ICadIncidentWriteCapability
{
    /// <summary>
    /// Whether this connector's CAD has finished connecting and the connector is ready
    /// to accept write calls.
    /// </summary>
    bool IsReadyForWrites { get; }

    /// <summary>
    /// Creates a new incident on the connector's CAD.
    /// </summary>
    ValueTask<ConnectorCadCreateIncidentResult> CreateIncidentAsync(
        ConnectorCadCreateIncidentRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an incident on the CAD, addressed by
    /// <see cref="ConnectorCadUpdateIncidentRequest.CadIncidentId"/> — the identifier
    /// the CAD itself issued, not its caller's reference.
    /// </summary>
    ValueTask<ConnectorCadUpdateIncidentResult> UpdateIncidentAsync(
        ConnectorCadUpdateIncidentRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Attaches a narrative/comment to an incident already open on the CAD.
    /// </summary>
    ValueTask<ConnectorCadNarrativeResult> AddNarrativeAsync(
        ConnectorCadNarrativeRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Attaches a file to an incident the connector's CAD already has open.
    /// </summary>
    /// <remarks>
    /// Connectors that do not override this report the request as not supported.
    /// </remarks>
    ValueTask<ConnectorCadAttachmentResult> AddAttachmentAsync(
        ConnectorCadAttachmentRequest request,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new ConnectorCadAttachmentResult { Outcome = ConnectorCadWriteOutcome.NotSupported });
}
