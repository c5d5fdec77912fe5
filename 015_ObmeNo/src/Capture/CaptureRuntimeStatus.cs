namespace ObmeNo.Capture;

/// <summary>The last stage a managed binding reported, with its failure code, shown in setup status.</summary>
public sealed record CaptureRuntimeStatus(string Stage, string? Failure, DateTimeOffset At);
