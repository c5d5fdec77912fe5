using System.Runtime.Versioning;

namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

/// <summary>
/// The access rules of one directory or file: its owner, every allow rule on it as one trustee identity and what it
/// allows, and whether it is a reparse point.
/// </summary>
internal sealed record PathSecurity(string? Owner, IReadOnlyList<PathAccessRule> Rules, bool Redirected);

/// <summary>One trustee as a security identifier and what that trustee allows.</summary>
internal sealed record PathAccessRule(string Sid, System.Security.AccessControl.FileSystemRights Rights);

/// <summary>
/// The read half of permissions, reduced from .NET's platform wrapper to the two shapes the decision treats apart: a
/// directory, and a file inside one.
/// </summary>
internal interface IPathSecurityReader
{
    /// <summary>The directory's security, or null when there is no directory.</summary>
    PathSecurity? ReadDirectory(string path);

    /// <summary>The security of a file, for its owner and its access rules.</summary>
    PathSecurity ReadFile(string path);

    /// <summary>The files directly in a directory, for the rules each one grants.</summary>
    IEnumerable<string> ListFiles(string directory);
}

/// <summary>
/// Decides whether the worker folder, every directory above it, and the loadable files in it can only be changed by
/// trusted accounts, so that the code the agent runs under its own account is code only those accounts could have
/// written.
/// </summary>
internal sealed class CstFolderTrust
{
    internal const string LocalSystem = "S-1-5-18";
    internal const string Administrators = "S-1-5-32-544";
    internal const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// Generic rights are tested as raw bits because an ACE can store them unmapped, and the named
    /// FileSystemRights values would then miss them.
    /// </summary>
    private const System.Security.AccessControl.FileSystemRights GenericAll
        = (System.Security.AccessControl.FileSystemRights)0x10000000;
    private const System.Security.AccessControl.FileSystemRights GenericWrite
        = (System.Security.AccessControl.FileSystemRights)0x40000000;

    /// <summary>Rights that let a trustee delete, re-permission or take over a directory on the path.</summary>
    private const System.Security.AccessControl.FileSystemRights ReplaceRights
        = System.Security.AccessControl.FileSystemRights.Delete
        | System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles
        | System.Security.AccessControl.FileSystemRights.ChangePermissions
        | System.Security.AccessControl.FileSystemRights.TakeOwnership
        | GenericWrite
        | GenericAll;

    /// <summary>Rights that let a trustee change the contents, permissions or owner of a loadable file.</summary>
    private const System.Security.AccessControl.FileSystemRights ChangeFileRights
        = System.Security.AccessControl.FileSystemRights.WriteData
        | System.Security.AccessControl.FileSystemRights.AppendData
        | System.Security.AccessControl.FileSystemRights.Delete
        | System.Security.AccessControl.FileSystemRights.ChangePermissions
        | System.Security.AccessControl.FileSystemRights.TakeOwnership
        | GenericWrite
        | GenericAll;

    /// <summary>Rights that let a trustee place new files in the folder.</summary>
    private const System.Security.AccessControl.FileSystemRights AddFileRights
        = System.Security.AccessControl.FileSystemRights.CreateFiles
        | GenericWrite
        | GenericAll;

    /// <summary>Creator Owner and Owner Rights: placeholders that grant nothing to another account.</summary>
    private static readonly HashSet<string> GrantsNoOneElse =
        new(StringComparer.OrdinalIgnoreCase) { "S-1-3-0", "S-1-3-4" };

    /// <summary>
    /// The extension match ignores case, so ".DLL" and ".dll" are treated alike.
    /// </summary>
    private static readonly HashSet<string> LoadableExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".dll", ".exe", ".config" };

    private readonly IPathSecurityReader _reader;
    private readonly IReadOnlySet<string> _trusted;

    /// <param name="trusted">The security identifiers allowed to own and write these folders and to write built code.</param>
    public CstFolderTrust(IPathSecurityReader reader, IReadOnlySet<string> trusted)
    {
        _reader = reader;
        _trusted = trusted;
    }

    /// <summary>SYSTEM, the Administrators built-in, TrustedInstaller, and the account this process is running as.</summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlySet<string> TrustedOnThisMachine()
    {
        // The identity handle is disposed once its security identifier string has been copied into
        // the set.
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            LocalSystem,
            Administrators,
            TrustedInstaller,
            identity.User!.Value
        };
    }

    /// <summary>
    /// Throws unless the folder exists, neither it nor any existing directory above it is a reparse point, is owned by
    /// an untrusted account or can be replaced by one, no untrusted account can add files to the folder, and every
    /// loadable file directly in it is owned by and only changeable by trusted accounts.
    /// </summary>
    public void Validate(string folder, string reason)
    {
        var directory = new DirectoryInfo(folder);
        var security = _reader.ReadDirectory(directory.FullName) ?? throw Untrusted(reason, "missing");
        // Every ancestor up to the root is checked, because an account that can replace any
        // directory above could swap in the whole subtree below it.
        for(var current = directory; current != null; current = current.Parent)
        {
            // The folder's own security was already read above, so it is reused rather than read a
            // second time.
            var level = current == directory ? security : _reader.ReadDirectory(current.FullName);
            // A missing ancestor is skipped, so only directories that exist on the path are
            // checked.
            if(level == null)
                continue;
            if(level.Redirected)
                throw Untrusted(reason, "redirected");
            if(!IsTrusted(level.Owner))
                throw Untrusted(reason, "owner:" + (level.Owner ?? "none"));
            // Write or add rights on a directory are not in this set; only rights that remove,
            // re-permission or take over the directory itself count here.
            var replacer = Untrusted(level, ReplaceRights);
            if(replacer != null)
                throw Untrusted(reason, "replaceable:" + replacer);
        }

        // Adding files is checked on the folder alone; new files in a directory above are not
        // loaded from this folder.
        var writer = Untrusted(security, AddFileRights);
        if(writer != null)
            throw Untrusted(reason, "writable:" + writer);

        // Only files directly in the folder with a loadable extension are checked; subfolders and
        // other extensions are not enumerated.
        foreach(var file in _reader.ListFiles(directory.FullName)
                    .Where(path => LoadableExtensions.Contains(Path.GetExtension(path))))
        {
            var fileSecurity = _reader.ReadFile(file);
            if(fileSecurity.Redirected)
                throw Untrusted(reason, "file_redirected");
            if(!IsTrusted(fileSecurity.Owner))
                throw Untrusted(reason, "file_owner:" + (fileSecurity.Owner ?? "none"));
            var changer = Untrusted(fileSecurity, ChangeFileRights);
            if(changer != null)
                throw Untrusted(reason, "file_writable:" + changer);
        }
    }

    /// <summary>
    /// A null owner is never trusted, so a path whose owner cannot be resolved fails the check.
    /// </summary>
    private bool IsTrusted(string? sid) => sid != null && _trusted.Contains(sid);

    /// <summary>The first untrusted trustee granted any of the rights, or null when there is none.</summary>
    private string? Untrusted(PathSecurity security, System.Security.AccessControl.FileSystemRights rights) =>
        security.Rules
            .FirstOrDefault(rule =>
                (rule.Rights & rights) != 0 && !IsTrusted(rule.Sid) && !GrantsNoOneElse.Contains(rule.Sid))
            ?.Sid;

    /// <summary>
    /// Every failure message names the same trusted accounts, and the detail carries the specific
    /// reason and the offending identifier.
    /// </summary>
    private static CstWorkerConfigurationException Untrusted(string reason, string detail) =>
        new(
            reason,
            "Accounts other than SYSTEM, Administrators, and the agent's account can change this folder or the code in it.",
            detail);
}

/// <summary>
/// Reads a path's owner, its allow rules and whether it carries the reparse point attribute from the Windows ACL.
/// Inherit-only rules are skipped because they do not apply to the path itself.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsPathSecurityReader : IPathSecurityReader
{
    /// <summary>
    /// Only the access and owner sections are read; audit rules are not needed for the decision.
    /// </summary>
    private const System.Security.AccessControl.AccessControlSections Sections
        = System.Security.AccessControl.AccessControlSections.Access
        | System.Security.AccessControl.AccessControlSections.Owner;

    public PathSecurity? ReadDirectory(string path)
    {
        // A directory that does not exist yields null, which the caller treats as "missing" for
        // the folder and skips for ancestors.
        var directory = new DirectoryInfo(path);
        if(!directory.Exists)
            return null;
        return Read(directory.Attributes, directory.GetAccessControl(Sections));
    }

    public PathSecurity ReadFile(string path)
    {
        // Unlike directories, a missing file is not mapped to null; the file comes from the
        // listing just made.
        var file = new FileInfo(path);
        return Read(file.Attributes, file.GetAccessControl(Sections));
    }

    public IEnumerable<string> ListFiles(string directory) => Directory.EnumerateFiles(directory);

    /// <summary>
    /// Deny rules are dropped and never offset an allow rule, so any allow of a checked right to an
    /// untrusted trustee is enough to fail.
    /// </summary>
    private static PathSecurity Read(
        FileAttributes attributes, System.Security.AccessControl.FileSystemSecurity security) =>
        new(
            security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))?.Value,
            security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                .Cast<System.Security.AccessControl.FileSystemAccessRule>()
                .Where(rule =>
                    rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                    && !rule.PropagationFlags.HasFlag(System.Security.AccessControl.PropagationFlags.InheritOnly))
                .Select(rule =>
                    new PathAccessRule(rule.IdentityReference.Value, rule.FileSystemRights))
                .ToList(),
            attributes.HasFlag(FileAttributes.ReparsePoint));
}
