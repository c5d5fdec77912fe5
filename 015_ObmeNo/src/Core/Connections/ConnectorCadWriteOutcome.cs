namespace ObmeNo.Core.Connections;

/// <summary>
/// Names the disposition of a CAD write once the connector has answered (see
/// <see cref="CadWriteResponse"/>).
/// </summary>
public enum ConnectorCadWriteOutcome
{
    /// <summary>
    /// Zero is the default, so an unset outcome reads as Unknown rather than success.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// The connector applied the write.
    /// </summary>
    Succeeded = 1,
    /// <summary>
    /// The connector could not find the target incident.
    /// </summary>
    NotFound = 2,
    /// <summary>
    /// The connector refused the write.
    /// </summary>
    Rejected = 3,
    /// <summary>
    /// The connector could not be reached or was not serving.
    /// </summary>
    Unavailable = 4,
    /// <summary>
    /// The connector does not offer this kind of write.
    /// </summary>
    NotSupported = 5,
}
