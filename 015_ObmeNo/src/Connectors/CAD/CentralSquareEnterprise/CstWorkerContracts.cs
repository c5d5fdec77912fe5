/*
 * Contracts for a separate CAD worker process: delivery and lifecycle enums, short names for
 * file-system rights, and interfaces for launching the worker and reaching its streams.
 */
using System.Security.AccessControl;

namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

internal enum CstWorkerDelivery
{
    NotSent,
    TooLarge,
    Lost,
    Succeeded,
    Failed,
}

internal enum CstWorkerState
{
    Stopped,
    Starting,
    Ready,
    Restarting,
    LoginFailed,
    ConfigurationError,
}

/// <summary>
/// Short aliases for FileSystemRights members; DeleteChildren maps to DeleteSubdirectoriesAndFiles.
/// </summary>
internal static class FileRights
{
    public const FileSystemRights WriteData = FileSystemRights.WriteData;
    public const FileSystemRights AppendData = FileSystemRights.AppendData;
    public const FileSystemRights DeleteChildren = FileSystemRights.DeleteSubdirectoriesAndFiles;
    public const FileSystemRights ReadAndExecute = FileSystemRights.ReadAndExecute;
    public const FileSystemRights Write = FileSystemRights.Write;
    public const FileSystemRights Modify = FileSystemRights.Modify;
    public const FileSystemRights Delete = FileSystemRights.Delete;
    public const FileSystemRights ChangePermissions = FileSystemRights.ChangePermissions;
    public const FileSystemRights TakeOwnership = FileSystemRights.TakeOwnership;
    public const FileSystemRights FullControl = FileSystemRights.FullControl;
    /// <summary>
    /// Raw access-mask bits are cast to FileSystemRights because the enum declares no member for
    /// them.
    /// </summary>
    public const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    public const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
}

internal interface ICstWorkerLauncher
{
    /// <summary>
    /// Returns the running process, which is IAsyncDisposable, so whoever holds it must await its
    /// disposal.
    /// </summary>
    ICstWorkerProcess Start(string cadInstallPath);
}

internal interface ICstWorkerProcess : IAsyncDisposable
{
    Stream Input { get; }

    Stream Output { get; }

    TextReader Log { get; }

    /// <summary>
    /// Completes with an integer when the worker exits, so callers can await the exit instead of
    /// polling.
    /// </summary>
    Task<int> Exited { get; }

    int Id { get; }

    void Kill();
}
