using System.Net;
using Serilog;

namespace ObmeNo.Core.Utils;

/// <summary>
/// Used to make connections to shared folders through C# APIs.
///
/// To access a folder OS-level, on Windows, you can execute
/// this:
/// 
/// ```
/// net use <remote folder path> <password> /user:<username>
/// ```
///
/// Exactly like that.
/// 
/// There is no corresponding procedure for Linux as of yet; if you have pressing need
/// then please raise an issue in our support department.
/// </summary>
public class DirectoryAuthenticationUtils
{
    public class CredentialsConfigurationException : Exception
    {
    }

    /// <summary>
    /// Returns a connection only for a UNC path with explicit credentials; local paths and
    /// integrated security return null.
    /// </summary>
    public static ConnectToSharedFolder? MaybeConnect(ILogger logger,
        string directory, bool useIntegratedSecurity, string? username, string? password)
    {
        logger.Verbose("Deciding how to connect to {Directory} with integrated security = {IntegratedSecurity} and username {Username}", directory, useIntegratedSecurity, username);
        // Only paths starting with a double backslash count as remote.
        var isRemote = directory.StartsWith(@"\\");

        switch (isRemote, useIntegratedSecurity, username, password)
        {
            // Integrated security returns null here, so the caller must rely on the process's own
            // identity for access.
            case (true, true, _, _):
                logger.Verbose("Using integrated security; ignoring username and password");
                //no, dotnet does not support this!
                //https://stackoverflow.com/questions/75095256/setting-impersonationlevel-impersonate-has-no-effect
                //https://stackoverflow.com/questions/39137682/is-it-possible-to-impersonate-in-net-core
                // you need to use win32apis
                return null;

            // The not-null patterns alone let empty strings through, hence the extra emptiness
            // check.
            case (true, false, not null, not null) when !string.IsNullOrEmpty(username) &&
                                                        !string.IsNullOrEmpty(password):
                logger.Verbose("Using explicit credentials");
                var credentials = new NetworkCredential(username, password);
                return new ConnectToSharedFolder(directory, credentials);

            // A remote path without integrated security and with a missing or empty username or
            // password is a configuration error and always throws.
            case (true, false, _, _):
                var e = new CredentialsConfigurationException();
                logger.Error(e, "Want to connect to a remote directory with explicit credentials, but one/both of username and password wasn't given");
                throw e;

            default:
                logger.Verbose("Directory is local; ignoring integrated security, username, and password");
                return null;
        }
    }
}
