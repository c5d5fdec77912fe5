namespace ObmeNo.Core;

/// <summary>
/// Describes how the previous process instance ended.
/// </summary>
public enum PreviousShutdown
{
    /// <summary>
    /// No trustworthy prior lifecycle marker exists.
    /// </summary>
    Unknown,
    /// <summary>
    /// The previous instance recorded a clean shutdown.
    /// </summary>
    Clean,
    /// <summary>
    /// The previous instance ran without recording a clean shutdown.
    /// </summary>
    Unclean,
}
