/*
 * Thin wrapper that creates an AgentStagingFolder under the given directory with the "gw-fetch-"
 * prefix and forwards Prepare, NewPath and Delete to it.
 */
using ObmeNo.Core.Staging;
using Serilog;

namespace ObmeNo.Core.IncidentFetch;

public sealed class IncidentFetchStaging
{
    private readonly AgentStagingFolder _folder;

    public IncidentFetchStaging(string directory, ILogger logger)
        => _folder = new AgentStagingFolder(directory, "gw-fetch-", logger);

    public void Prepare()
        => _folder.Prepare();

    public string NewPath()
        => _folder.NewPath();

    public void Delete(string path, string operationId)
        => _folder.Delete(path, operationId);

}
