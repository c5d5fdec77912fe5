namespace ObmeNo.Core.ConnectivityChecker;

public class DnsTestResult
{
    public string Hostname { get; set; } = string.Empty;
    public bool IsResolved { get; set; }
    public List<string> IpAddresses { get; set; } = new();
    public long ResolutionTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime TestTimestamp { get; set; } = DateTime.UtcNow;
}
