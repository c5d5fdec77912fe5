namespace SolleVia.DataAgent.UpdaterPipe.Security;

/// <summary>
/// The outcome of verifying a file's Authenticode signature.
/// </summary>
/// <param name="Failure">The reason verification failed, or null when it succeeded.</param>
public sealed record AuthenticodeResult(
    string? Failure)
{
    /// <summary>
    /// Gets the result recording that verification succeeded.
    /// </summary>
    public static readonly AuthenticodeResult Valid = new((string?)null);

    /// <summary>
    /// Gets a value indicating whether verification succeeded.
    /// </summary>
    public bool IsValid => this.Failure is null;
}
