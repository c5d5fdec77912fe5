using SolleVia.Sipy.Core.TCP;

namespace SolleVia.OpenScape.Csta;

/// <summary>
/// Represents one OpenScape presentation record after XML identity extraction.
/// </summary>
/// <param name="Type">The capture-normalized message type.</param>
/// <param name="TransactionToken">The in-envelope transaction token.</param>
/// <param name="CaptureTimestamp">The transport reference timestamp for the source record.</param>
/// <param name="Connection">The independent OpenScape application stream connection that supplied the envelope.</param>
/// <param name="Association">The extracted protocol association scope.</param>
/// <param name="CallId">The extracted CSTA call identifier.</param>
/// <param name="ConnectionDeviceId">The extracted OpenScape <c>lcsi:monitoredDevice</c> ID.</param>
/// <param name="MonitorCrossRefId">The extracted monitor identifier.</param>
/// <param name="AnsweringDevice">The answering device element.</param>
/// <param name="CallingDevice">The calling device element.</param>
/// <param name="CalledDevice">The called device element.</param>
/// <param name="LastRedirectionDevice">The last redirection device element.</param>
/// <param name="NetworkCalledDevice">The OpenScape network called device element.</param>
/// <param name="JoiningDevice">The joining device element.</param>
/// <param name="RelatedCallId">The related call identifier.</param>
/// <param name="LocalConnectionInfo">The local connection state.</param>
/// <param name="Direction">The OpenScape call direction.</param>
/// <param name="Cause">The OpenScape event or update cause.</param>
internal sealed record OpenScapeCstaMessage
(
    OpenScapeCstaMessageType Type,
    string TransactionToken,
    DateTimeOffset CaptureTimestamp,
    TcpApplicationStreamConnection Connection,
    OpenScapeCstaAssociationScope Association,
    string? CallId,
    string? ConnectionDeviceId,
    string? MonitorCrossRefId,
    OpenScapeCstaDevice? AnsweringDevice,
    OpenScapeCstaDevice? CallingDevice,
    OpenScapeCstaDevice? CalledDevice,
    OpenScapeCstaDevice? LastRedirectionDevice,
    OpenScapeCstaDevice? NetworkCalledDevice,
    OpenScapeCstaDevice? JoiningDevice,
    string? RelatedCallId,
    string? LocalConnectionInfo,
    string? Direction,
    string? Cause
);

/// <summary>
/// Represents one OpenScape XML record assembled from a legacy PIDL frame.
/// </summary>
/// <param name="TransactionToken">The transport transaction token.</param>
/// <param name="Xml">The bounded XML payload bytes.</param>
/// <param name="CaptureTimestamp">The reference timestamp supplied by the transport.</param>
/// <param name="Connection">The independent OpenScape application stream connection.</param>
/// <param name="Association">The OpenScape protocol association scope.</param>
internal sealed record OpenScapeCstaRecord
(
    string TransactionToken,
    byte[] Xml,
    DateTimeOffset CaptureTimestamp,
    TcpApplicationStreamConnection Connection,
    OpenScapeCstaAssociationScope Association
);

/// <summary>
/// Represents the common result of a successful or fail-fast OpenScape parse operation.
/// </summary>
/// <param name="Records">The complete records assembled from the successfully incorporated input.</param>
/// <param name="Error">The fail-fast protocol error, or <see langword="null"/> for successful input.</param>
/// <param name="ClosedAssociations">The protocol associations discarded by fail-fast handling.</param>
internal sealed record OpenScapeCstaFrameBatch
(
    IReadOnlyList<OpenScapeCstaRecord> Records,
    OpenScapeCstaFrameError? Error = null,
    IReadOnlyList<OpenScapeCstaAssociationScope>? ClosedAssociations = null
);

/// <summary>
/// Represents the active stream state removed by a TCP timeout sweep.
/// </summary>
/// <param name="ExpiredStreams">The number of discarded stream counters that completed assembly.</param>
/// <param name="ClosedAssociations">The unique protocol associations whose partial state was discarded.</param>
internal sealed record OpenScapeCstaStreamSweepResult
(
    int ExpiredStreams,
    IReadOnlyList<OpenScapeCstaAssociationScope> ClosedAssociations
);
