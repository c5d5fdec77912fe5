using System.IO.Compression;

namespace SolleVia.DataAgent.AgentPayload;

// Decides whether a single zip entry is acceptable. Every archive extractor in the agent
// shares these rules, so a path that is unsafe under one caller cannot be accepted under
// another. The rules reject anything that could escape the destination root, write onto a
// reserved device name, or route a write through a link.
public static class ArchiveEntryRules
{
    public static string NormalizePath(string value, bool isDirectory)
    {
        // Backslashes and leading slashes are rejected rather than rewritten, so a Windows-style
        // or rooted name never reaches segment checks.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\\') || value.StartsWith('/'))
        {
            throw new ArchiveEntryException(ArchiveEntryException.UnsafePath,
                "Archive contains a non-portable path.");
        }

        // A directory entry must end in exactly one '/'; "a/b//" leaves "a/b/" and fails the next
        // check.
        var withoutTrailingSlash = isDirectory ? value[..^1] : value;
        if (withoutTrailingSlash.Length == 0 || withoutTrailingSlash.EndsWith('/'))
        {
            throw new ArchiveEntryException(ArchiveEntryException.UnsafePath,
                "Archive contains an invalid directory path.");
        }

        // Splitting also catches "a//b", whose empty middle segment fails validation.
        var segments = withoutTrailingSlash.Split('/');
        foreach (var segment in segments)
        {
            ValidateSegment(segment);
        }

        return string.Join('/', segments);
    }

    public static void ValidateSegment(string segment)
    {
        // Trailing spaces and dots are stripped by Windows, so "app.dll." would land on "app.dll"
        // and dodge the collision registry.
        if (segment == "" || segment == "." || segment == ".." || segment.Length > 255 ||
            segment.EndsWith(' ') || segment.EndsWith('.') ||
            segment.Any(character => character < ' ' || // Control characters in 0x00–0x1F
                character is '"' or '*' or ':' or '<' or '>' or '?' or '|') ||
            IsWindowsReservedName(segment))
        {
            throw new ArchiveEntryException(ArchiveEntryException.UnsafePath,
                "Archive contains a path that cannot be materialized safely.");
        }
    }

    public static bool IsWindowsReservedName(string segment)
    {
        // Only the text before the first dot counts, so "nul.txt" and "CON.tar.gz" are both
        // reserved.
        var dotIndex = segment.IndexOf('.');
        var baseName = dotIndex < 0 ? segment : segment[..dotIndex];
        if (baseName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            baseName.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
            baseName.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // COM1-COM9 and LPT1-LPT9, plus the superscript digits 1, 2, and 3.
        return baseName.Length == 4 && 
            (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
             baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
            baseName[3] is >= '1' and <= '9' or '¹' or '²' or '³';
    }

    public static void RejectLinkedEntry(ZipArchiveEntry entry)
    {
        // Unix file type in the high 16 bits of the external attributes; only no type,
        // directories, and regular files are accepted.
        var unixType = (entry.ExternalAttributes >> 16) & 0xF000;
        // NTFS reparse point bit.
        var reparsePoint = (entry.ExternalAttributes & 0x0400) != 0;
        // Any Unix type other than none, directory or regular file is rejected, such as 0xA000
        // symlinks or 0x6000 block devices.
        if (unixType == 0xA000 || reparsePoint || unixType is not (0 or 0x4000 or 0x8000))
        {
            throw new ArchiveEntryException(ArchiveEntryException.LinkedEntry,
                "Archive links and special files are not allowed.");
        }
    }
}
