namespace ObmeNo.Connectors.PELVIREL.Models
{
    /// <summary>
    /// Lifecycle phase of a Pelvirel ABBREVIATED call session on the audio bridge.
    /// </summary>
    public enum PelvirelCallSessionState
    {
        /// <summary>SETUP received; awaiting app capture authentication before accepting audio.</summary>
        Initiated,
        /// <summary>Capture authenticated; app join is in flight but Application Connect has not completed.</summary>
        Connecting,
        /// <summary>App accepted the join; audio relaying.</summary>
        Active,
        /// <summary>INCIDENT STATUS received; disconnect flow in flight.</summary>
        Ending,
        /// <summary>Terminal state reached.</summary>
        Ended,
    }
}
