using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.IncidentFetch;

/// <summary>
/// Reports one complete result and, when needed, fetches a push-independent
/// actionable repair for the exact preserved frame.
/// </summary>
public interface ICadFetchCloud
{
    /// <summary>
    /// Uploads the file at <paramref name="path"/> to the supplied upload URL.
    /// </summary>
    Task UploadAsync(
        string uploadUrl,
        string path,
        string contentType,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reports one complete result with the bearer token issued for the
    /// operation and returns the response status code.
    /// </summary>
    Task<int> ReportAsync(
        string token,
        string resultPath,
        CadFetchResultManifest manifest,
        CancellationToken cancellationToken);

    /// <summary>
    /// POSTs the caller's exact preserved frame to the repair route using
    /// the supplied operation token and operation identifier.
    /// </summary>
    Task<CadFetchCloudResponse> RequestRepairAsync(
        string token,
        string operationId,
        byte[] body,
        CancellationToken cancellationToken);
}
