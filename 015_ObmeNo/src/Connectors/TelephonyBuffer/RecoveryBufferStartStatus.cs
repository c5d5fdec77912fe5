namespace ObmeNo.Connectors.TelephonyBuffer
{
    /// <summary>
    /// Identifies the outcome of recovering one connector fetch buffer.
    /// </summary>
    /// <remarks>
    /// The status lets a fetcher shut down cleanly when no work exists while still
    /// distinguishing incomplete or unavailable buffered work from normal startup.
    /// </remarks>
    internal enum RecoveryBufferStartStatus
    {
        /// <summary>
        /// The buffer is readable and no recovery is in progress.
        /// </summary>
        Ready,

        /// <summary>
        /// The acknowledged buffer does not exist.
        /// </summary>
        Missing,

        /// <summary>
        /// The buffer exists but its manifest or files are incomplete.
        /// </summary>
        Incomplete,

        /// <summary>
        /// The buffer could not be opened because of a recoverable operating condition.
        /// </summary>
        Unavailable,

        /// <summary>
        /// Another recovery operation currently owns the buffer refresh lock.
        /// </summary>
        AlreadyInProgress,
    }
}
