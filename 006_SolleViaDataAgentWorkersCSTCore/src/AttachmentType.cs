using System;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>A file type the CAD system's attachment service accepts.</summary>
    /// <remarks>
    /// <see cref="ContentType"/> is the type a command may declare and the one the CAD client is
    /// given; <see cref="DocumentType"/> is the name CAD's repository records for it.
    /// </remarks>
    public sealed class AttachmentType
    {
        /// <summary>
        /// The signature is copied on entry, so a caller that later changes its array cannot change
        /// what this type matches.
        /// </summary>
        private readonly byte[] _signature;

        public AttachmentType(string contentType, string documentType, byte[] signature)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                throw new ArgumentException("A media type is required.", nameof(contentType));
            if (string.IsNullOrWhiteSpace(documentType))
                throw new ArgumentException("A document type is required.", nameof(documentType));
            if (signature == null || signature.Length <= 0)
                throw new ArgumentException("A content signature is required.", nameof(signature));
            // Stored lower-case; the policy's duplicate check compares these ordinally, so
            // "image/PNG" and "image/png" count as the same type.
            ContentType = contentType.ToLowerInvariant();
            DocumentType = documentType;
            _signature = (byte[])signature.Clone();
        }

        public string ContentType { get; }
        public string DocumentType { get; }
        public int SignatureLength { get { return _signature.Length; } }

        /// <summary>
        /// Only the leading bytes are compared. A buffer shorter than the signature, or a length
        /// below it, never matches.
        /// </summary>
        public bool StartsWithSignature(byte[] content, int length)
        {
            // Both the stated length and the array's own length must cover the signature, so the
            // loop never reads past either.
            if (content == null || length < _signature.Length || content.Length < _signature.Length)
                return false;
            for (var index = 0; index < _signature.Length; index++)
                if (content[index] != _signature[index]) return false;
            return true;
        }
    }
}
