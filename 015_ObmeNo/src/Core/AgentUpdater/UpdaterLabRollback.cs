using System.Text.Json.Serialization;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Queues a rollback of the updater, raised locally rather than by a cloud command. It needs the
/// rights the updater's folders demand, so it is run at an elevated prompt.
/// </summary>
internal static class UpdaterLabRollback
{
    public const string Verb = "lab-rollback-updater";

    /// <summary>The id prefix marking the request as a local one.</summary>
    public const string CommandIdPrefix = "lab-";

    private const string RunAsAdministrator = "Run this as an administrator: only SYSTEM and Administrators can use the updater's folders.";

    /// <summary>Writes the request the agent service is watching for, and reports what it did.</summary>
    public static int Queue(string agentInstallFolder, TextWriter output)
    {
        UpdaterSwapLayout layout = UpdaterSwapLayout.Resolve(agentInstallFolder);

        // No swap record means there is nothing to roll back to, and saying so here beats
        // writing a request the service can only ignore.
        try
        {
            using FileStream journal = File.OpenRead(layout.RecordFile);
            // The file is only opened, never read, to tell "missing" apart from "no access" before
            // anything is written.
            _ = journal;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            output.WriteLine("The agent has not replaced the updater here, so there is no updater to roll back to.");
            return 1;
        }
        catch (UnauthorizedAccessException)
        {
            output.WriteLine(RunAsAdministrator);
            return 1;
        }

        // The prefix marks the id as local; the "N" format keeps it hex-only, which passes the
        // relay's id pattern.
        string commandId = CommandIdPrefix + Guid.NewGuid().ToString("N");
        try
        {
            DurableFile.WriteJson(layout.LabRequestFile, new UpdaterLabRollbackRequest(commandId));
        }
        catch (UnauthorizedAccessException)
        {
            output.WriteLine(RunAsAdministrator);
            return 1;
        }

        output.WriteLine("Queued updater rollback " + commandId + ". The agent service carries it out within a few minutes and logs the outcome; it is never reported to the cloud.");
        return 0;
    }
}
