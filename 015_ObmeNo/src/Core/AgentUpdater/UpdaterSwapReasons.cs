namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>
    /// Reason codes for a failed or refused swap; the string values are the stable identifiers, so
    /// they must not be renamed.
    /// </summary>
    internal static class UpdaterSwapReasons
    {
        /// <summary>
        /// No usable previous updater version exists.
        /// </summary>
        public const string NoPreviousVersion = "no_previous_version";
        /// <summary>
        /// The requested rollback target is not permitted.
        /// </summary>
        public const string RollbackTargetNotAllowed = "rollback_target_not_allowed";

        /// <summary>
        /// The updater-command slot was occupied by an in-flight launcher.
        /// </summary>
        public const string UpdaterBusy = "updater_busy";
        /// <summary>
        /// Replacing the updater binaries failed.
        /// </summary>
        public const string SwitchFailed = "switch_failed";
        /// <summary>
        /// The switched updater did not prove healthy before the health check deadline.
        /// </summary>
        public const string HealthGateTimeout = "health_gate_timeout";
        /// <summary>
        /// The switched updater kept crashing after the switch.
        /// </summary>
        public const string CrashLoop = "crash_loop";
        /// <summary>
        /// Undoing the staged binaries failed.
        /// </summary>
        public const string RollbackFailed = "rollback_failed";

        /// <summary>
        /// An installer or uninstaller intervened during the swap.
        /// </summary>
        public const string InstallerIntervened = "installer_intervened";

        /// <summary>
        /// The update was interrupted before its outcome could be recorded.
        /// </summary>
        public const string Interrupted = "interrupted";
    }
}
