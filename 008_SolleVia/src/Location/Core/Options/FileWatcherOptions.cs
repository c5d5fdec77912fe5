namespace SolleVia.Location.Core.Options;

/// <summary>
/// Configuration options for the file watcher transport.
/// </summary>
public class FileWatcherOptions
{
  /// <summary>
  /// Gets or sets directory to watch for incoming capture files.
  /// Example: /var/captures/ or C:\ProgramData\ESN\Captures
  /// </summary>
  public required string WatchDirectory
  {
    // Watched for new capture files; each file's content is framed into ESN records.
    get; set;
  }

  /// <summary>
  /// Gets or sets file pattern to match (supports wildcards).
  /// </summary>
  public string FilePattern { get; set; } = "*.*";

  /// <summary>
  /// Gets or sets a value indicating whether to watch subdirectories recursively.
  /// </summary>
  public bool IncludeSubdirectories
  {
    // False by default, so only the top-level directory is watched.
    get; set;
  }

  /// <summary>
  /// Gets or sets a value indicating whether to process existing files on startup.
  /// </summary>
  public bool ProcessExistingFiles { get; set; } = true;

  /// <summary>
  /// Gets or sets delay in milliseconds to wait after file change before processing.
  /// This ensures the file is fully written and not locked.
  /// </summary>
  public int FileStabilityDelayMs { get; set; } = 500;

  /// <summary>
  /// Gets or sets framing strategy for reassembling transport data into ESN records.
  /// </summary>
  public FramingStrategy FramingStrategy
  {
    // Default is the enum's first value, as no initializer is set.
    get; set;
  }

  /// <summary>
  /// Gets or sets milliseconds to wait after activity before flushing a partial record.
  /// Ignored when FramingStrategy is TerminatorDriven.
  /// </summary>
  public int IdleTimeoutMs { get; set; } = 500;

  /// <summary>
  /// Gets or sets regex pattern matching a complete ESN terminator line.
  /// Used when FramingStrategy is TerminatorDriven.
  /// </summary>
  public string EsnTerminatorPattern { get; set; } = @"^\s*ESN\s+\S+\s*$";

  /// <summary>
  /// Gets or sets maximum bytes per ESN record; oversize records are dropped with a warning.
  /// </summary>
  public int MaxRecordBytes { get; set; } = 1 * 1024 * 1024;

  /// <summary>
  /// Gets or sets file action to take after successful processing.
  /// </summary>
  public FileProcessedAction ProcessedAction
  {
    // Default is the enum's first value; Move also needs ProcessedDirectory.
    get; set;
  }

  /// <summary>
  /// Gets or sets directory to move processed files to (required if ProcessedAction = Move).
  /// </summary>
  public string? ProcessedDirectory
  {
    // Null unless set; only read when ProcessedAction is Move.
    get; set;
  }
}
