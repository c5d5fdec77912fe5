namespace SolleVia.Acquisition;

/// <summary>
/// Outcome of a multi-device capture start.
/// </summary>
/// <param name="CompletionTask">Completes when the capture generation ends.</param>
/// <param name="ActiveDeviceNames">Devices that started and are active.</param>
/// <param name="FailedDeviceNames">Devices that could not be opened or started.</param>
/// <param name="FailureDiagnostic">Set when the start failed as a whole.</param>
public sealed record CaptureDeviceStartResult(
    Task CompletionTask,
    IReadOnlyList<string> ActiveDeviceNames,
    IReadOnlyList<string> FailedDeviceNames,
    string? FailureDiagnostic = null)
{
    public IReadOnlyList<CaptureDeviceStartFailure> DeviceFailures { get; init; } = Array.Empty<CaptureDeviceStartFailure>();
}

/// <summary>
/// Outcome of reopening devices into a running capture generation.
/// </summary>
public sealed record CaptureDeviceReopenResult(
    Task CompletionTask,
    bool GenerationMatched,
    IReadOnlyList<string> ReopenedDeviceNames,
    IReadOnlyList<string> AlreadyActiveDeviceNames,
    IReadOnlyList<string> FailedDeviceNames)
{
    public IReadOnlyList<CaptureDeviceStartFailure> DeviceFailures { get; init; } = Array.Empty<CaptureDeviceStartFailure>();
}
