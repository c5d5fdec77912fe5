using SolleVia.DataAgent.UpdaterPipe.Security;

namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>
    /// Answers the questions that stand between one staged updater and its publication. Kept behind
    /// an interface so that the coordinator's own tests can script these filesystem reads rather than perform them.
    /// </summary>
    internal interface IUpdaterBinaries
    {
        /// <summary>The staged binary's own product version.</summary>
        string ProductVersion(string executable);

        /// <summary>The trusted publishers resolved for the given updater executable.</summary>
        TrustedPublisherResolution TrustedPublishersOf(string updaterExecutable);

        /// <summary>Verifies the file's signature against the trusted publishers.</summary>
        AuthenticodeResult Verify(string file, System.Collections.Generic.IReadOnlyCollection<AuthenticodePublisher> trustedPublishers);

        /// <summary>
        /// Returns the file's SHA-256 digest as a string; the exact text format is set by the
        /// implementation.
        /// </summary>
        string Sha256(string file);
    }
}
