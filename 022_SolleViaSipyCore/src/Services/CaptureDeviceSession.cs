namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Completion snapshot for a synchronous/asynchronous capture-device session start.
/// </summary>
/// <param name="CompletionTask">Completes after the ordered packet pump drains on faults or on normal stop.</param>
/// <param name="ActiveDeviceNames">Devices that started successfully and are active when the snapshot was created.</param>
/// <param name="FailedDeviceNames">Devices that could not be opened or started; failures are terminal for this session.</param>
/// <param name="FailureDiagnostic">Optional stable generation/ownership diagnostic, such as a same-runtime stale-generation rejection.</param>
public sealed record CaptureDeviceStartResult(
    Task CompletionTask,
    IReadOnlyList<string> ActiveDeviceNames,
    IReadOnlyList<string> FailedDeviceNames,
    string? FailureDiagnostic = null)
{
    /// <summary>
    /// Structured terminal failures. Older constructors retain <see cref="FailureDiagnostic"/> and <see cref="FailedDeviceNames"/>
    /// compatibility projections by leaving this collection empty.
    /// </summary>
    public IReadOnlyList<CaptureDeviceStartFailure> DeviceFailures { get; init; } = Array.Empty<CaptureDeviceStartFailure>();
}

/// <summary>
/// Snapshot of an idempotent reopen operation. Reopen is a recreate-only lifecycle operation: failures close owned devices
/// and preserve session authority rather than running rollback that could collide with the replacement session.
/// </summary>
public sealed record CaptureDeviceReopenResult(
    Task CompletionTask,
    bool GenerationMatched,
    IReadOnlyList<string> ReopenedDeviceNames,
    IReadOnlyList<string> AlreadyActiveDeviceNames,
    IReadOnlyList<string> FailedDeviceNames)
{
    /// <summary>
    /// Structured reopen failures. Reopen remains recreate-only; owned devices are closed and session authority is preserved.
    /// </summary>
    public IReadOnlyList<CaptureDeviceStartFailure> DeviceFailures { get; init; } = Array.Empty<CaptureDeviceStartFailure>();
}
