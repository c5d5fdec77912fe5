namespace SolleVia.Acquisition;

/// <summary>Observability hooks for packet-capture diagnostics.</summary>
public interface IPacketCaptureDiagnostics
{
    /// <summary>Records the number of raw packets fetched from capture.</summary>
    /// <param name="samples">Packet batch sample count.</param>
    /// <param name="averageLatency">Average processing latency.</param>
    void RecordPacketCapture(int samples, double averageLatency);

    /// <summary>Records current capture statistics.</summary>
    /// <param name="device">Capture device identifier.</param>
    /// <param name="received">Packets received by the application.</param>
    /// <param name="dropped">Packets the kernel dropped before delivery.</param>
    /// <param name="interfaceDropped">Packets the interface dropped.</param>
    void RecordCaptureStatistics(string device, long received, long dropped, long interfaceDropped);

    /// <summary>Records packets dropped by the kernel and by the interface.</summary>
    void RecordCaptureDrops(string device, long dropped, long interfaceDropped);

    /// <summary>Removes the statistics recorded for a device.</summary>
    void RemoveCaptureStatistics(string device);

    /// <summary>Reports a diagnostic code for a device.</summary>
    /// <param name="code">Diagnostic code name.</param>
    /// <param name="device">Capture device identifier.</param>
    /// <param name="count">Associated count.</param>
    void Report(string code, string device, long count);
}
