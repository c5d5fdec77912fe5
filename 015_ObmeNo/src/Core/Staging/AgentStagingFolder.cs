using Serilog;

namespace ObmeNo.Core.Staging;

/// <summary>
/// A folder under the agent's data path for short-lived files. Every file the agent puts there
/// starts with the folder's prefix, so files left by an earlier run can be told apart and removed.
/// </summary>
public sealed class AgentStagingFolder
{
    private readonly string _prefix;
    private readonly ILogger _logger;

    public AgentStagingFolder(string directory, string prefix, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        Directory = Path.GetFullPath(directory);
        _prefix = prefix;
        _logger = logger.ForContext<AgentStagingFolder>();
    }

    public string Directory { get; }

    /// <summary>Creates the folder and removes files of this prefix left by an earlier run.</summary>
    public void Prepare()
    {
        System.IO.Directory.CreateDirectory(Directory);
        foreach (var leftover in System.IO.Directory.EnumerateFiles(Directory, _prefix + "*"))
        {
            try
            {
                File.Delete(leftover);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning("Leftover staging file {File} could not be deleted ({ErrorType})", Path.GetFileName(leftover), ex.GetType().Name);
            }
        }
    }

    /// <summary>A new, unused file path in the folder; the folder is created when missing.</summary>
    public string NewPath()
    {
        System.IO.Directory.CreateDirectory(Directory);
        return Path.Combine(Directory, _prefix + Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>Deletes a staged file; a failure is logged with the operation it belonged to.</summary>
    public void Delete(string path, string operationId)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Staging file {File} of operation {OperationId} could not be deleted ({ErrorType})",
                Path.GetFileName(path), operationId, ex.GetType().Name);
        }
    }
}
