namespace ObmeNo.Connectors.Diagnostic;

/// <summary>
/// Picks the agent's log files that hold events of a time range: those written to at or after
/// its start and begun by its end, oldest first.
/// </summary>
internal static class DiagnosticLogFileSelector
{
    public static List<FileInfo> SelectForRange(string logsPath, DateTime from, DateTime to)
    {
        var fromUtc = from.ToUniversalTime();
        var toUtc = to.ToUniversalTime();
        return new DirectoryInfo(logsPath)
            .EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
            .Where(file => file.LastWriteTimeUtc >= fromUtc && file.CreationTimeUtc <= toUtc)
            .OrderBy(file => file.LastWriteTimeUtc)
            .ToList();
    }
}
