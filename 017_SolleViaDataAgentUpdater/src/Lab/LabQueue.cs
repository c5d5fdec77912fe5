/*
 * Queues at most one lab exercise as a JSON command file in the lab folder and hands it back to
 * the service through TryTake. Run parses the lab-upgrade or lab-rollback arguments, checks their
 * shape, restricts the state root and refuses if a command file already exists. For an upgrade it
 * also copies and hashes the payload before writing the command. TryTake reads the file and
 * deletes it before returning, so a successful take consumes the command. Run returns 0 when
 * queued, 1 on a refusal or file error, and 2 for bad usage.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Security;

namespace SolleVia.DataAgent.Updater.Lab;

/// <summary>
/// The lab's way in — a single-slot queue, consumed by the ordinary armed loop.
/// </summary>
internal sealed partial class LabQueue(UpdaterLayout layout)
{
    /// <summary>
    /// The prefix of every queued lab command's id, so a lab command is recognizable as one.
    /// </summary>
    public const string CommandIdPrefix = "lab-";

    /// <summary>
    /// The existence of this file is the queue's only state: Run refuses while it exists, and
    /// TryTake removes it.
    /// </summary>
    private string CommandFile => Path.Combine(layout.LabRoot, "command.json");

    /// <summary>The queued exercise (consumed), or null when there is none.</summary>
    public LabCommand? TryTake()
    {
        var command = DurableFile.ReadJson<LabCommand>(CommandFile);
        // A null read means nothing is queued, and the file is left untouched.
        if (command is null)
        {
            return null;
        }

        // Consumed on first read, whatever happens to it afterwards.
        File.Delete(CommandFile);
        return command;
    }

    /// <summary>Queue an exercise (the <c>lab-*</c> subcommands run elevated, as an operator).</summary>
    public static int Run(string[] args, UpdaterLayout layout, IFolderSecurity folders, TextWriter output)
    {
        string? payloadPath = null;
        string? version = null;
        string? sha256 = null;
        var force = false;

        // Index 0 holds the subcommand itself, so flags start at 1. A value flag given as the last
        // argument has no next, fails its when guard and falls to the default branch, so it is
        // reported as unknown.
        for (var i = 1; i < args.Length; i++)
        {
            var argument = args[i];
            var next = i + 1 < args.Length ? args[i + 1] : null;

            switch (argument)
            {
                case "--payload" when next is not null:
                    payloadPath = next;
                    i++;
                    continue;
                case "--version" when next is not null:
                    version = next;
                    i++;
                    continue;
                case "--sha256" when next is not null:
                    sha256 = next;
                    i++;
                    continue;
                case "--force":
                    force = true;
                    continue;
                default:
                    output.WriteLine($"Unknown argument '{argument}'.");
                    return Usage(output);
            }
        }

        // Anything other than lab-rollback in args[0] is treated as an upgrade.
        var rollback = args[0] == "lab-rollback";
        // A rollback takes no payload or hash and an optional version, while an upgrade needs all
        // three. For example, 1.2.3 passes ReleaseVersion but 01.2.3 and 1.2 fail, and the hash
        // must be exactly 64 hex digits.
        var wellFormed = rollback
            ? payloadPath is null && sha256 is null && (version is null || ReleaseVersion().IsMatch(version))
            : payloadPath is not null && version is not null && sha256 is not null && ReleaseVersion().IsMatch(version) && Sha256Pattern().IsMatch(sha256);
        if (!wellFormed)
        {
            return Usage(output);
        }

        try
        {
            // The state root is restricted before the lab folder is created under it, and an
            // InsecureFolderException from here is caught below.
            folders.EnsureRestricted(layout.StateRoot);
            Directory.CreateDirectory(layout.LabRoot);

            var queue = new LabQueue(layout);
            if (File.Exists(queue.CommandFile))
            {
                // One at a time: a second queued exercise would otherwise overwrite the first
                // without ever being reported on.
                output.WriteLine("A lab command is already queued. Wait for the GWAgentUpdater service to take it, then try again.");
                return 1;
            }

            // Prefixed so a lab command is recognizable as one.
            var commandId = $"{CommandIdPrefix}{Guid.NewGuid():N}";
            if (rollback)
            {
                DurableFile.WriteJson(queue.CommandFile, new LabCommand(commandId, version!, ArchivePath: null, Sha256: null, SizeBytes: 0, Force: force, Action: "rollback"));
                output.WriteLine($"Queued {commandId}: roll back{(version is null ? string.Empty : " to " + version)}{(force ? ", forced" : string.Empty)}.");
            }
            else
            {
                // The copy is named after the fresh id, so overwrite: false only fails if that
                // exact name already exists.
                var copy = Path.Combine(layout.LabRoot, commandId + ".zip");
                File.Copy(payloadPath!, copy, overwrite: false);

                string hash;
                // The copy is hashed, not the source, so the queued archive holds exactly the
                // bytes checked against --sha256.
                using (var stream = File.OpenRead(copy))
                {
                    hash = Convert.ToHexStringLower(SHA256.HashData(stream));
                }

                // The comparison ignores case because the pattern accepts either case. On a
                // mismatch the copy is removed, so no unqueued archive is left in the lab folder.
                if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(copy);
                    output.WriteLine("The payload's SHA-256 does not match --sha256.");
                    return 1;
                }

                // The hash is stored lowercase and the size is taken from the copy on disk.
                DurableFile.WriteJson(queue.CommandFile, new LabCommand(commandId, version!, copy, sha256!.ToLowerInvariant(), new FileInfo(copy).Length, Force: force, Action: "upgrade"));
                output.WriteLine($"Queued {commandId}: upgrade to {version}{(force ? ", forced" : string.Empty)}.");
            }

            output.WriteLine("The GWAgentUpdater service takes it on its next poll. Progress: " + Path.Combine(layout.LabRoot, "reports.log"));
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InsecureFolderException)
        {
            // Only these three exception types become exit code 1; any other exception propagates
            // to the caller.
            output.WriteLine("Could not queue the upgrade: " + exception.Message + " Run this as an administrator.");
            return 1;
        }
    }

    /// <summary>
    /// Exit code 2 separates bad usage from the 1 returned for refusals and file errors.
    /// </summary>
    private static int Usage(TextWriter output)
    {
        output.WriteLine("Usage: GWAgentUpdater.exe lab-upgrade --payload <zip> --version <X.Y.Z> --sha256 <hash> [--force]");
        output.WriteLine("       GWAgentUpdater.exe lab-rollback [--version <X.Y.Z>] [--force]");
        return 2;
    }

    /// <summary>
    /// Three dot-separated numbers, each either 0 or up to nine digits with no leading zero, so
    /// every part fits an int.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})$")]
    private static partial Regex ReleaseVersion();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial Regex Sha256Pattern();
}
