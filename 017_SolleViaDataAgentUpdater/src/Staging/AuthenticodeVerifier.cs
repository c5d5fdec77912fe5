using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SolleVia.DataAgent.UpdaterPipe.Security;

namespace SolleVia.DataAgent.Updater.Staging;

/// <summary>Whether a file carries a valid signature from a publisher the updater trusts.</summary>
internal interface IAuthenticodeVerifier
{
    AuthenticodeResult Verify(string path);
}

/// <summary>
/// Checks a file's Authenticode signature with Windows' own trust check, then that its signer
/// is one of the trusted publishers.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsAuthenticodeVerifier(IReadOnlyCollection<AuthenticodePublisher> trustedPublishers) : IAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, [In] ref Guid action, [In] ref WinTrustData data);

    /// <summary>
    /// The configured publishers; with none configured, the publisher that signed the updater
    /// itself, so a signed updater trusts releases from its own signer.
    /// </summary>
    public static TrustedPublisherResolution ResolveTrustedPublishers(string[]? configured, string? updaterExecutable)
    {
        try
        {
            if (configured is { Length: > 0 })
            {
                return new TrustedPublisherResolution(configured.Select(AuthenticodePublisher.Parse).ToArray());
            }

            if (updaterExecutable is null || AuthenticodeSignature.Read(updaterExecutable) is not { } own)
            {
                return new TrustedPublisherResolution([], "No trusted publisher is configured and the updater itself is not signed; nothing will be trusted.");
            }

            return new TrustedPublisherResolution([own.Publisher]);
        }
        catch (Exception exception) when (exception is FormatException or IOException or BadImageFormatException or UnauthorizedAccessException)
        {
            return new TrustedPublisherResolution([], "The trusted publishers could not be resolved; nothing will be trusted.", exception);
        }
    }

    public AuthenticodeResult Verify(string path)
    {
        var status = VerifyTrust(path);
        if (status != 0)
        {
            return new AuthenticodeResult($"Windows does not trust the signature (0x{status:X8})");
        }

        AuthenticodeSignatureInfo? signature;
        try
        {
            signature = AuthenticodeSignature.Read(path);
        }
        catch (BadImageFormatException exception)
        {
            return new AuthenticodeResult(exception.Message);
        }

        if (signature is null)
        {
            return new AuthenticodeResult("the file is not signed");
        }

        return trustedPublishers.Contains(signature.Publisher)
            ? AuthenticodeResult.Valid
            : new AuthenticodeResult($"{signature.Publisher} is not a trusted publisher");
    }

    private static int VerifyTrust(string path)
    {
        var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, fileInfo, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = UiNone,
                RevocationChecks = RevokeWholeChain,
                UnionChoice = ChoiceFile,
                File = fileInfo,
                StateAction = StateActionVerify,
            };
            var action = GenericVerifyV2;
            var status = WinVerifyTrust(-1, ref action, ref data);

            // The verify call leaves state behind that only a close releases.
            data.StateAction = StateActionClose;
            WinVerifyTrust(-1, ref action, ref data);
            return status;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }
}
