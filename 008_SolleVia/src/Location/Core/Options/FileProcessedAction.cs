namespace SolleVia.Location.Core.Options;

/// <summary>
/// What the file watcher does with a file once it has been processed.
/// </summary>
public enum FileProcessedAction
{
    /// <summary>The file is left in place.</summary>
    None,

    /// <summary>The file is deleted.</summary>
    Delete,

    /// <summary>The file is moved to the processed directory.</summary>
    MoveToDirectory,
}
