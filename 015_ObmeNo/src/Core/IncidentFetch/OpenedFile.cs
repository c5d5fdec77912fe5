/*
 * Resolves the final path of an opened file or directory so it can be compared with an expected
 * path or checked against a parent directory. On Windows it queries the open handle through
 * kernel32. Elsewhere it resolves the path string with libc realpath. Comparisons ignore case on
 * Windows and are ordinal elsewhere.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace ObmeNo.Core.IncidentFetch;

internal static class OpenedFile
{
    private const uint ShareAll = 0x7;
    private const uint OpenExisting = 0x3;
    private const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access,
        uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,
        [Out] char[] path, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle,
        out FileInformation information);

    [DllImport("libc", SetLastError = true)]
    private static extern nint realpath(string path, nint resolved);

    [DllImport("libc")]
    private static extern void free(nint pointer);

    public static string? FinalPath(SafeFileHandle handle, string openedPath)
    {
        if (OperatingSystem.IsWindows())
        {
            // A failed query, or a file with more than one hard link, yields null instead of a
            // path.
            if (!GetFileInformationByHandle(handle, out var information)
                || information.NumberOfLinks != 1) return null;
            return Final(handle);
        }
        return RealPath(openedPath);
    }

    public static string? FinalDirectory(string path)
    {
        if (!OperatingSystem.IsWindows()) return RealPath(path);
        using var handle = CreateFile(path, 0, ShareAll, 0, OpenExisting,
            BackupSemantics, 0);
        return handle.IsInvalid ? null : Final(handle);
    }

    /// <summary>
    /// The appended separator stops a sibling with a longer name from matching: C:\data2\x is not
    /// under C:\data, but C:\data\x is. A directory is not under itself.
    /// </summary>
    public static bool IsUnder(string path, string directory)
        => path.StartsWith(Path.TrimEndingDirectorySeparator(directory)
            + Path.DirectorySeparatorChar, Comparison);

    public static bool IsSamePath(string? resolved, string path) => resolved is not null
        && string.Equals(Path.TrimEndingDirectorySeparator(resolved),
            Path.TrimEndingDirectorySeparator(path), Comparison);

    private static StringComparison Comparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string? Final(SafeFileHandle handle)
    {
        var buffer = new char[1024];
        var length = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Length, 0);
        // A too-small buffer makes the call return the needed size including the terminator, so
        // the buffer is regrown once. A second shortfall or a 0 result gives null.
        if (length >= buffer.Length)
        {
            buffer = new char[(int)length + 1];
            length = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Length, 0);
        }
        if (length == 0 || length >= buffer.Length) return null;
        var value = new string(buffer, 0, (int)length);
        // Strips the extended-length prefix: \\?\C:\x becomes C:\x, and \\?\UNC\host\share becomes
        // \\host\share.
        if (value.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            return @"\\" + value[8..];
        return value.StartsWith(@"\\?\", StringComparison.Ordinal) ? value[4..] : value;
    }

    private static string? RealPath(string path)
    {
        // Passing 0 makes realpath allocate the result. It is freed after being copied into a
        // managed string.
        var value = realpath(path, 0);
        if (value == 0) return null;
        try { return Marshal.PtrToStringUTF8(value); }
        finally { free(value); }
    }

    /// <summary>
    /// Field order follows the Win32 BY_HANDLE_FILE_INFORMATION layout, with each FILETIME split
    /// into low and high parts.
    /// </summary>
    private struct FileInformation
    {
        public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh,
            WriteLow, WriteHigh, VolumeSerialNumber, SizeHigh, SizeLow,
            NumberOfLinks, IndexHigh, IndexLow;
    }

}
