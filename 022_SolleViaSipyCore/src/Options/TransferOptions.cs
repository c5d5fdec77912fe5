namespace SolleVia.Sipy.Core.Options;

public sealed class TransferOptions
{
    /// <summary>
    /// Enables application B2BUA INVITE correlation for broker-generated, blind REFER transfers.
    /// Disabled by default so turning on recording-only SIP RTP capture cannot affect transfers.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>The SIP completion type this B2BUA implementation is responsible for repairing.</summary>
    public string? TransferType { get; set; } = null;

    /// <summary>
    /// These two header names are the default list. A null value is allowed by the type.
    /// </summary>
    public List<string>? CorrelationHeaders { get; set; } =
    [
        "X-BlindXfer-BridgeId",
        "X-Xfer-BridgeId",
    ];

    /// <summary>Maximum lifetime for an incomplete transfer candidate; successful repairs remain retained for 120 seconds.</summary>
    public int CandidateTimeoutSeconds { get; set; } = 20;
}
