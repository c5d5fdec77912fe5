using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolleVia.Capture.Pairing;

/// <summary>
/// One setup value kept as JSON in {directory}/{name}, sealed with DPAPI for the local machine
/// (the file name is the entropy). Writes go through a temporary file and a move. Off Windows
/// reading and writing refuse with WindowsRequired().
/// </summary>
public sealed class ProtectedSetupFile<T>(string directory, string name) where T : class
{
    private readonly string path = Path.Combine(directory, name);

    public static PairingException WindowsRequired()
        => new("windows_required", "This setup step needs the Windows certificate store and data protection; run it on the Windows service computer.");

    public T? Read()
    {
        if (!OperatingSystem.IsWindows()) throw WindowsRequired();
        if (!File.Exists(path)) return null;
        var clear = Unprotect(File.ReadAllBytes(path));
        try { return JsonSerializer.Deserialize<T>(clear, PairingProtocol.Json); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public void Write(T value)
    {
        if (!OperatingSystem.IsWindows()) throw WindowsRequired();
        Directory.CreateDirectory(directory);
        var clear = JsonSerializer.SerializeToUtf8Bytes(value, PairingProtocol.Json);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, Protect(clear));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    [SupportedOSPlatform("windows")]
    private byte[] Protect(byte[] clear) => ProtectedData.Protect(clear, Encoding.UTF8.GetBytes(name), DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private byte[] Unprotect(byte[] sealedBytes) => ProtectedData.Unprotect(sealedBytes, Encoding.UTF8.GetBytes(name), DataProtectionScope.LocalMachine);
}
