namespace SolleVia.DataAgent.AgentPayload;

// Enumerates the payload files an enterprise signing pipeline must sign. Both the
// work-computer installer build and the on-agent self-updater staging build apply this
// same rule, so the two cannot drift apart and the files verified after an in-place
// update are exactly the files that were signed at release.
//
// The rule mirrors the SolleVia trust boundary: only SolleVia-owned binaries are signed.
// The entry executable and entry assembly identify the service, and the SolleVia.* prefix
// covers every SolleVia dependency. Signing a third-party dependency would change a file
// that SolleVia does not own and complicate provenance review and servicing.
public static class AgentSigningTargets
{
    public const string EntryExecutable = "ObmeNo.exe";
    public const string EntryAssembly = "ObmeNo.dll";

    private const string SolleViaAssemblyPrefix = "SolleVia.";

    // These shipped assemblies predate the SolleVia. naming convention, so the prefix
    // alone would miss them. The entry executable and entry assembly stay exact-name so
    // the signing target remains clearly tied to the shipped service.
    private static readonly string[] SolleViaAssemblyNames = ["ObmeNo", "CstWorker", "GWAgentUpdater"];

    public static bool RequiresSignature(string relativePath)
    {
        // Only '/' is treated as a separator, so a backslash path yields its whole text as the
        // file name; archive paths reaching here are expected to be portable.
        var fileName = relativePath[(relativePath.LastIndexOf('/') + 1)..];
        var extension = Path.GetExtension(fileName);
        // Any other extension, including none, never needs a signature, whatever its name.
        if (!extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var assemblyName = Path.GetFileNameWithoutExtension(fileName);
        // Both checks ignore case, so "sollevia.Core.DLL" and "gwagentupdater.exe" are both signed
        // targets.
        return assemblyName.StartsWith(SolleViaAssemblyPrefix, StringComparison.OrdinalIgnoreCase) ||
            SolleViaAssemblyNames.Contains(assemblyName, StringComparer.OrdinalIgnoreCase);
    }
}
