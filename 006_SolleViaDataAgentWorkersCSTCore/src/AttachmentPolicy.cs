using System;
using System.Collections.Generic;
using System.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// The attachment service's published limits: the size an attachment may reach and the
    /// types it accepts.
    /// </summary>
    /// <remarks>
    /// These figures are a property of the attachment service, not of any version of the CAD
    /// client. They are therefore documented rather than discovered, and a worker built
    /// against a different service states its own values.
    /// </remarks>
    public sealed class AttachmentPolicy
    {
        readonly AttachmentType[] _types;

        public AttachmentPolicy(long maxBytes, params AttachmentType[] types)
        {
            // Zero or a negative limit would reject every file.
            if (maxBytes < 1)
                throw new ArgumentOutOfRangeException(nameof(maxBytes),
                    "The size limit must be at least one byte.");
            if (types == null || types.Length <= 0)
                throw new ArgumentException("At least one type is required.", nameof(types));
            // Duplicates are found after lower-casing, which keeps Find from ever having two
            // candidates for one media type.
            if (types.Select(type => type.ContentType).Distinct(StringComparer.Ordinal).Count() != types.Length)
                throw new ArgumentException("Each media type may appear once.", nameof(types));
            MaxBytes = maxBytes;
            // The array is cloned so the caller's params array cannot later add or replace types.
            _types = (AttachmentType[])types.Clone();
            // The longest signature among the types, for example 8 when PNG (8 bytes) and JPEG (3
            // bytes) are both accepted.
            SignatureLength = _types.Max(type => type.SignatureLength);
        }

        public long MaxBytes { get; }
        public IReadOnlyList<AttachmentType> Types { get { return _types; } }
        public int SignatureLength { get; }

        /// <remarks>A media type may carry parameters, which play no part in the match.</remarks>
        public AttachmentType Find(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType)) return null;
            // Parameters are dropped before the match: "image/png; charset=x" becomes "image/png".
            var mediaType = contentType.Split(';')[0].Trim();
            return _types.FirstOrDefault(type =>
                string.Equals(type.ContentType, mediaType, StringComparison.OrdinalIgnoreCase));
        }
    }
}
