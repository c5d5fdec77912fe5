namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

/// <summary>
/// The worker cannot be started as configured: a folder that fails the trust check, a missing
/// worker, or a platform it does not run on. Restarting quickly does not clear it.
/// </summary>
internal sealed class CstWorkerConfigurationException(string reason, string message, string? detail)
    : Exception(message)
{
    /// <summary>A short code for what failed, such as the folder whose check failed.</summary>
    public string Reason { get; } = reason;

    /// <summary>The specific cause, such as the offending account; never a secret.</summary>
    public string? Detail { get; } = detail;
}
