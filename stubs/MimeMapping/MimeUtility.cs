// Stand-in for the MimeMapping package's MimeUtility (not served here): the one member the
// audio recorder connectors call, handing on to ASP.NET Core's extension table.
using Microsoft.AspNetCore.StaticFiles;

namespace MimeMapping;

public static class MimeUtility
{
    public const string UnknownMimeType = "application/octet-stream";

    private static readonly FileExtensionContentTypeProvider Provider = new();

    /// <summary>The content type for a file name, a path or a bare extension such as ".wav".</summary>
    public static string GetMimeMapping(string file) =>
        Provider.TryGetContentType(file, out var contentType) ? contentType : UnknownMimeType;
}
