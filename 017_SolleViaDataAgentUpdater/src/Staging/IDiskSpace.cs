namespace SolleVia.DataAgent.Updater.Staging;

/// <summary>
/// Free space on the volume a path sits on — abstracted so the pre-flight gate is testable
/// without filling a real drive.
/// </summary>
internal interface IDiskSpace
{
    /// <summary>
    /// Returns bytes free on the volume holding path.
    /// </summary>
    long AvailableBytes(string path);
}
