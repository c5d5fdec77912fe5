namespace SolleVia.Location.Core.Options;

/// <summary>
/// Configuration options for packet capture transport.
/// </summary>
public class PacketCaptureOptions
{
  /// <summary>
  /// Gets or sets network interface to capture from.
  /// Examples: "eth0", "Ethernet", "Wi-Fi"
  /// If not specified, the first suitable interface will be used.
  /// </summary>
  public string? InterfaceName
  {
    // Null lets the transport pick an interface itself.
    get; set;
  }

  /// <summary>
  /// Gets or sets IP address to filter (only capture packets from this IP).
  /// If not specified, captures from all IPs on the configured port.
  /// </summary>
  public string? FilterIp
  {
    // Only used when FilterIps is empty.
    get; set;
  }

  /// <summary>
  /// Gets or sets TCP port to filter (default: 10001).
  /// Used only when <see cref="FilterPorts" /> is empty.
  /// </summary>
  public int FilterPort { get; set; } = 10001;

  /// <summary>
  /// Gets or sets TCP ports to filter. Empty means fall back to <see cref="FilterPort" />.
  /// </summary>
  public int[] FilterPorts { get; set; } = [];

  /// <summary>
  /// Gets or sets source/destination IP addresses to filter. Empty means fall back to <see cref="FilterIp" />.
  /// </summary>
  public string[] FilterIps { get; set; } = [];

  /// <summary>
  /// Gets or sets maximum concurrent tracked flows; oldest is evicted on overflow.
  /// </summary>
  public int MaxFlows { get; set; } = 1024;

  /// <summary>
  /// Gets or sets flow idle timeout in ms; flows inactive this long are swept and removed.
  /// </summary>
  public int FlowIdleTimeoutMs { get; set; } = 300_000;

  /// <summary>
  /// Gets or sets per-flow cap on buffered/in-order reassembly bytes; ring-evicts oldest on breach.
  /// </summary>
  public int MaxReassemblyBytes { get; set; } = 1 * 1024 * 1024;

  /// <summary>
  /// Gets or sets per-flow cap on buffered out-of-order segments; drops oldest on breach.
  /// </summary>
  public int MaxPendingSegments { get; set; } = 4096;

  /// <summary>
  /// Gets or sets the timeout in milliseconds for gaps between pending out-of-order segments.
  /// </summary>
  public int PendingGapTimeoutMs
  {
    // Defaults to 0, as no initializer is set.
    get; set;
  }

  /// <summary>
  /// Gets or sets milliseconds to wait after activity before flushing a partial record.
  /// Ignored when FramingStrategy is TerminatorDriven.
  /// </summary>
  public int IdleTimeoutMs { get; set; } = 500;

  /// <summary>
  /// Gets or sets framing strategy for reassembling transport data into ESN records.
  /// </summary>
  public FramingStrategy FramingStrategy
  {
    // Default is the enum's first value, as no initializer is set.
    get; set;
  }

  /// <summary>
  /// Gets or sets regex pattern matching a complete ESN terminator line.
  /// Used when FramingStrategy is TerminatorDriven.
  /// </summary>
  public string EsnTerminatorPattern { get; set; } = @"^\s*ESN\s+\S+\s*$";

  /// <summary>
  /// gets or sets maximum bytes per ESN record; oversize records are dropped with a warning.
  /// </summary>
  public int MaxRecordBytes { get; set; } = 1 * 1024 * 1024;

  /// <summary>
  /// Gets or sets whether to use promiscuous mode (capture all traffic).
  /// </summary>
  public bool PromiscuousMode { get; set; } = true;

  /// <summary>
  /// Gets or sets read timeout in milliseconds.
  /// </summary>
  public int ReadTimeoutMs { get; set; } = 1000;

  /// <summary>
  /// Gets or sets optional PCAP file to replay instead of live capture.
  /// Useful for testing with captured data.
  /// </summary>
  public string? PcapFile
  {
    // When set, packets come from this file rather than a live interface, so InterfaceName and
    // PromiscuousMode do not apply.
    get; set;
  }

  /// <summary>
  /// Gets or sets replay speed multiplier when PcapFile provided (1.0 = real-time, 2.0 = 2x speed).
  /// </summary>
  public double ReplaySpeed { get; set; } = 1.0;
}
