namespace ObmeNo.Core;

/// <summary>
/// Result of comparing the previous run's shutdown marker against the current run.
/// </summary>
public readonly record struct ShutdownCheck(PreviousShutdown State, DateTime? MarkerUtc);
