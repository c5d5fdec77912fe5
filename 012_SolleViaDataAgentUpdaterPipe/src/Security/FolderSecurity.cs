using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SolleVia.DataAgent.UpdaterPipe.Security;

/// <summary>Keeps a folder the updater trusts out of reach of anyone but the machine's administrators.</summary>
public interface IFolderSecurity
{
    /// <summary>Creates the folder if needed and restricts it.</summary>
    /// <exception cref="InsecureFolderException">The folder cannot be restricted, or is not a plain folder.</exception>
    void EnsureRestricted(string path);
}

/// <summary>A folder the updater relies on is not, and could not be made, secure.</summary>
public sealed class InsecureFolderException : Exception
{
    public InsecureFolderException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

/// <summary>
/// Restricts a folder to SYSTEM and the Administrators group, both with full control inherited
/// by everything below, and nothing inherited from above.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFolderSecurity : IFolderSecurity
{
    private static readonly SecurityIdentifier System = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public void EnsureRestricted(string path)
    {
        try
        {
            var folder = Directory.CreateDirectory(path);

            // A link could point the updater's writes anywhere, so only a plain folder is accepted.
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InsecureFolderException($"'{path}' is a link, not a folder.");
            }

            var security = new DirectorySecurity();
            security.SetOwner(Administrators);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var identity in new[] { System, Administrators })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    identity,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            folder.SetAccessControl(security);

            // Read back: a write that did not take leaves the folder as open as it was.
            var rules = folder.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                if (!rule.IdentityReference.Equals(System) && !rule.IdentityReference.Equals(Administrators))
                {
                    throw new InsecureFolderException($"'{path}' still grants access to {rule.IdentityReference}.");
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or PrivilegeNotHeldException)
        {
            throw new InsecureFolderException($"'{path}' could not be restricted: {exception.Message}", exception);
        }
    }
}
