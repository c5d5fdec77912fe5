using Newtonsoft.Json.Linq;

namespace ObmeNo.Core;

/// <summary>
/// Captures host-wide CDR metadata.
/// </summary>
internal interface IHostCdrMetadataOperation
{
    /// <summary>
    /// Captures the supplied host metadata.
    /// </summary>
    void CaptureHostMetadata(JObject metadata);
}
