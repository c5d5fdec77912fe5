namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>The coordinator's answer to one status report.</summary>
    public enum StatusReportOutcome
    {
        /// <summary>Queued; the platform call now carries it, and the ledger holds it regardless.</summary>
        Accepted,

        /// <summary>Did not describe the service: the wrong subject, or fields the updater could not do anything with.</summary>
        Invalid,

        /// <summary>The bounded queue was full. Reporting is advisory, so the coordinator drops rather than buffers unboundedly.</summary>
        BacklogFull,
    }
}
