namespace SolleVia.DataAgent.UpdaterPipe.Security;

/// <summary>
/// The publishers a signature is trusted from, as worked out for one updater, and what went
/// wrong working them out.
/// </summary>
/// <param name="Publishers">The trusted publishers; empty when none could be established, which trusts nothing.</param>
/// <param name="Problem">What went wrong, or null when nothing did.</param>
/// <param name="Exception">The failure behind <paramref name="Problem"/>, when there was one.</param>
public sealed record TrustedPublisherResolution(
    IReadOnlyCollection<AuthenticodePublisher> Publishers,
    string? Problem = null,
    Exception? Exception = null);
