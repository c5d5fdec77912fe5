using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using SolleVia.DataAgent.UpdaterPipe.Security;

namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>The filesystem and Windows trust reads behind <see cref="IUpdaterBinaries"/>.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed class WindowsUpdaterBinaries : IUpdaterBinaries
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint window, [In] ref Guid action, [In] ref WinTrustData data);

        public string ProductVersion(string executable) => FileVersionInfo.GetVersionInfo(executable).ProductVersion!;

        /// <summary>The publisher that signed the updater itself; an unsigned updater trusts nobody.</summary>
        public TrustedPublisherResolution TrustedPublishersOf(string updaterExecutable)
        {
            try
            {
                return AuthenticodeSignature.Read(updaterExecutable) is { } own
                    ? new TrustedPublisherResolution([own.Publisher])
                    : new TrustedPublisherResolution([], "The updater is not signed; nothing will be trusted.");
            }
            catch (Exception exception) when (exception is IOException or BadImageFormatException or UnauthorizedAccessException)
            {
                return new TrustedPublisherResolution([], "The trusted publishers could not be resolved; nothing will be trusted.", exception);
            }
        }

        public AuthenticodeResult Verify(string file, IReadOnlyCollection<AuthenticodePublisher> trustedPublishers)
        {
            var status = VerifyTrust(file);
            if (status != 0)
            {
                return new AuthenticodeResult($"Windows does not trust the signature (0x{status:X8})");
            }

            AuthenticodeSignatureInfo? signature;
            try
            {
                signature = AuthenticodeSignature.Read(file);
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

        public string Sha256(string file)
        {
            using var stream = File.OpenRead(file);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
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
                    UiChoice = 2,
                    RevocationChecks = 1,
                    UnionChoice = 1,
                    File = fileInfo,
                    StateAction = 1,
                };
                var action = GenericVerifyV2;
                var status = WinVerifyTrust(-1, ref action, ref data);

                // The verify call leaves state behind that only a close releases.
                data.StateAction = 2;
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
}
