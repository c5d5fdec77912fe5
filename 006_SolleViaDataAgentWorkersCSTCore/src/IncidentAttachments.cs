using System;
using System.IO;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// Reads staged attachment files, enforcing the folder, size and type rules of Policy.
    /// </summary>
    public static class IncidentAttachments
    {
        /// <summary>
        /// Reads the image the command names, first confirming that it is the connector's staged
        /// file rather than anything the caller happened to name.
        /// </summary>
        public static byte[] Read(string filePath, string stagingRoot, AttachmentType type)
        {
            try
            {
                // I/O and access failures become invalid_request errors; the original exception
                // and its path are dropped.
                return ReadChecked(filePath, stagingRoot, type);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw Invalid("The staged file could not be read.");
            }
        }

        static byte[] ReadChecked(string filePath, string stagingRoot, AttachmentType type)
        {
            var maxBytes = Policy.MaxBytes;
            if (string.IsNullOrWhiteSpace(stagingRoot))
                throw Invalid("This worker was started without an attachment folder.");
            var root = Canonical(stagingRoot, "The attachment folder");
            // The trailing separator stops a sibling folder from passing the prefix test, for
            // example "/stage2/x" against "/stage".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            var path = Canonical(filePath, "filePath");
            // A path equal to the root names the folder itself, not a file inside it, and is
            // rejected.
            if (!path.StartsWith(root, StringComparison.Ordinal) || path.Length == root.Length)
                throw Invalid("filePath must name a file in the attachment folder.");

            var file = new FileInfo(path);
            if (!file.Exists) throw Invalid("The staged file does not exist.");
            // A link could point outside the folder even though its own path lies inside it.
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                throw Invalid("The staged file must not be a link.");
            // Every directory from the file through the root must be an ordinary directory: the
            // file's own attributes describe only the final path element rather than any ancestor.
            for (var directory = file.Directory;
                 directory != null && directory.FullName.Length + 1 >= root.Length;
                 directory = directory.Parent)
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw Invalid("The attachment folder must not contain links.");
            // The size is checked before opening, so an oversized file is never read into memory.
            if (file.Length < 1 || file.Length > maxBytes)
                throw Invalid(string.Format("The staged file must be between 1 and {0} bytes.", maxBytes));

            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Checked again on the open stream, because the file may have changed since the
                // FileInfo check.
                var length = stream.Length;
                if (length < 1 || length > maxBytes)
                    throw Invalid(string.Format("The staged file must be between 1 and {0} bytes.", maxBytes));
                bytes = new byte[length];
                var offset = 0;
                while (offset < bytes.Length)
                {
                    var count = stream.Read(bytes, offset, bytes.Length - offset);
                    // A zero-byte read means the file ended early; the length check below reports
                    // it.
                    if (count <= 0) break;
                    offset += count;
                }
                // A short read, or an extra byte after the expected end, means the file changed
                // between the length check and the read.
                if (offset != bytes.Length || stream.ReadByte() != -1)
                    throw Invalid("The staged file changed while it was read.");
            }
            // The declared content type must match the file's leading bytes; the extension plays
            // no part.
            if (!type.StartsWithSignature(bytes, bytes.Length))
                throw Invalid("The staged file's content is not the declared image type.");
            return bytes;
        }

        /// <summary>
        /// The full path, rejecting a UNC path of either separator style before
        /// <see cref="Path.GetFullPath(string)"/> can turn a request for a remote host into a
        /// valid local path.
        /// </summary>
        static string Canonical(string value, string name)
        {
            // All four two-character UNC prefix forms are refused before normalization can rewrite
            // them.
            if (value.StartsWith("\\\\", StringComparison.Ordinal)
                || value.StartsWith("//", StringComparison.Ordinal)
                || value.StartsWith("\\/", StringComparison.Ordinal)
                || value.StartsWith("/\\", StringComparison.Ordinal))
                throw Invalid(name + " must be a local path.");
            if (!Path.IsPathRooted(value))
                throw Invalid(name + " must be an absolute path.");
            // On Windows a rooted path may still lack a drive, and GetFullPath would resolve it
            // against the current drive. Only the drive form (a letter, a colon, a separator) is
            // accepted there.
            if (Path.DirectorySeparatorChar == '\\' && !(value.Length >= 3 && value[1] == ':'
                                                         && (value[2] == '/' || value[2] == '\\')))
                throw Invalid(name + " must be an absolute path.");
            string full;
            try
            {
                full = Path.GetFullPath(value);
            }
            catch (Exception exception)
                when (exception is ArgumentException || exception is NotSupportedException
                                                     || exception is PathTooLongException)
            {
                throw Invalid(name + " is not a valid path.");
            }
            // Checked again after normalization, in case GetFullPath produced a UNC form.
            if (full.StartsWith("\\\\", StringComparison.Ordinal)
                || full.StartsWith("//", StringComparison.Ordinal))
                throw Invalid(name + " must be a local path.");
            return full;
        }

        static CstSdkException Invalid(string message)
        {
            return new CstSdkException("invalid_request", message);
        }

        /// <summary>
        /// The limits the CAD system's attachment service publishes.
        /// </summary>
        /// <remarks>
        /// The size limit is the service's own 10 MiB ceiling. The types are the two the service
        /// accepts.
        /// </remarks>
        public static readonly AttachmentPolicy Policy = new AttachmentPolicy(10L * 1024 * 1024,
            new AttachmentType("image/png", "PNG Image", new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
            new AttachmentType("image/jpeg", "JPEG Image", new byte[] { 255, 216, 255 }));
    }
}
