using System;
using System.Globalization;
using System.Numerics;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    
    /// <summary>
    /// Reads a command payload into the operation's request, validating as it goes.
    /// </summary>
    /// <remarks>
    /// A property that is present matters: it must have the right type and a valid value, and
    /// must not be unexpected.
    /// </remarks>
    internal sealed class PayloadReader
    {
        /// <summary>
        /// A reader is only made through For, so every property it reads has already passed the
        /// allow-list.
        /// </summary>
        readonly JObject _payload;

        PayloadReader(JObject payload)
        {
            _payload = payload;
        }

        /// <summary>Requires the payload to be an object whose properties are all in the allow-list.</summary>
        public static PayloadReader For(JToken payload, params string[] allowed)
        {
            var payloadObject = payload as JObject;
            if (payloadObject == null) throw Invalid("The payload must be an object.");
            var permitted = new HashSet<string>(allowed, StringComparer.Ordinal);
            foreach (var property in payloadObject.Properties())
                if (!permitted.Contains(property.Name))
                    throw new CstSdkException("invalid_request", "The payload has an unknown property.", Truncate(property.Name));
            return new PayloadReader(payloadObject);
        }

        /// <summary>An optional string of at most <paramref name="maxLength"/> characters.</summary>
        /// <remarks>
        /// A property that is present but null is the same as one that is absent.
        /// </remarks>
        public string OptionalString(string name, int maxLength)
        {
            var value = Present(name);
            if (value == null) return null;
            // Only a JSON string is accepted; numbers and booleans are never turned into text.
            if (value.Type != JTokenType.String) throw Invalid(name + " must be text.");
            var text = (string)value;
            // The limit counts UTF-16 characters, so a character outside the BMP counts twice.
            if (text.Length > maxLength)
                throw Invalid(string.Format("{0} is limited to {1} characters.", name, maxLength));
            return text;
        }

        /// <summary>A required name: absent, null or blank is rejected.</summary>
        public string RequiredName(string name, int maxLength)
        {
            var value = OptionalString(name, maxLength);
            // Whitespace-only text is treated as missing.
            if (string.IsNullOrWhiteSpace(value)) throw Invalid(name + " is required.");
            return value;
        }

        /// <summary>Like <see cref="RequiredName"/>, but absent or null is allowed; text that is sent must not be blank.</summary>
        public string OptionalName(string name, int maxLength)
        {
            var value = OptionalString(name, maxLength);
            if (value != null && string.IsNullOrWhiteSpace(value))
                throw Invalid(name + " must be non-empty text when it is sent.");
            return value;
        }

        /// <summary>An optional positive 32-bit whole number.</summary>
        /// <remarks>
        /// A null value is the same as an absent one, as with <see cref="OptionalString"/>.
        /// Checks the value's own <see cref="JTokenType"/> before comparing its range, so a
        /// fractional or otherwise non-whole JSON number is rejected rather than silently truncated.
        /// </remarks>
        public int? OptionalPositiveInt(string name)
        {
            var value = Present(name);
            if (value == null) return null;
            if (value.Type != JTokenType.Integer) throw Invalid(name + " must be a whole number.");
            // Json.NET reports an integer too large for Int64 as a BigInteger Value; such a value
            // is always outside the 32-bit range, and is rejected here rather than through a
            // failed cast.
            if (value is JValue definite && definite.Value is BigInteger)
                throw Invalid(name + " must be a positive 32-bit number.");
            long number = (Int64)value;
            // Zero and negative values are rejected along with values above Int32.MaxValue.
            if (number < 1 || number > Int32.MaxValue)
                throw Invalid(name + " must be a positive 32-bit number.");
            return (int)number;
        }

        /// <summary>Like <see cref="OptionalPositiveInt"/> where the whole payload's correctness
        /// depends on there being something to check: the value must be present.</summary>
        public int RequiredPositiveInt(string name)
        {
            return OptionalPositiveInt(name) ?? throw Invalid(name + " is required.");
        }

        /// <summary>A finite JSON number within the given inclusive bounds.</summary>
        public double RequiredNumber(string name, double min, double max)
        {
            return OptionalNumber(name, min, max) ?? throw Invalid(name + " must be a number.");
        }

        /// <summary>
        /// A JSON number within the given inclusive bounds, absent when null or not supplied
        /// at all.
        /// </summary>
        /// <remarks>
        /// An infinite or NaN value is outside any finite range, so the bounds check excludes
        /// those too rather than admitting a number that can encode nothing meaningful in a
        /// coordinate or can compare as anything against a range endpoint.
        /// </remarks>
        public double? OptionalNumber(string name, double min, double max)
        {
            var value = Present(name);
            if (value == null) return null;
            if (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)
                throw Invalid(name + " must be a number.");
            // A value too large for a double becomes infinity, which the bounds check rejects.
            var number = (double)value;
            // NaN is tested on its own because every comparison with NaN is false, so it would
            // pass the bounds check.
            if (double.IsNaN(number) || number < min || number > max)
                throw Invalid(name + " must be between " + min.ToString(CultureInfo.InvariantCulture)
                              + " and " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return number;
        }

        /// <summary>
        /// An optional ISO 8601 <c>date-time</c>: a full date, <c>T</c>, and a time to the
        /// minute or second.
        /// </summary>
        /// <remarks>
        /// Up to seven fractional-second digits are accepted. A value that carries no offset is
        /// taken as UTC.
        /// </remarks>
        public DateTimeOffset? OptionalTimestamp(string name)
        {
            var text = OptionalString(name, 64);
            if (text == null) return null;
            DateTimeOffset timestamp;
            // The exact formats reject a date alone and any time without a T, for example
            // "2020-01-01 10:00".
            if (!DateTimeOffset.TryParseExact(text, IsoTimestampFormats,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out timestamp))
                throw Invalid(name + " must be an ISO 8601 timestamp.");
            return timestamp;
        }

        static readonly string[] IsoTimestampFormats =
        {
            "yyyy-MM-dd'T'HH:mmK",
            "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
        };

        /// <summary>A required nested object, such as the external source's own source object.</summary>
        public JObject RequiredObject(string name)
        {
            return Present(name) as JObject ?? throw Invalid(name + " must be an object.");
        }

        /// <summary>
        /// The property's value, or null when it is absent or explicitly null: the two mean the
        /// same thing for every property a reader reads.
        /// </summary>
        JToken Present(string name)
        {
            JToken value;
            // Property names are compared case-sensitively, matching the allow-list.
            if (!_payload.TryGetValue(name, StringComparison.Ordinal, out value) || value.Type == JTokenType.Null)
                return null;
            return value;
        }

        internal static string Truncate(string value)
        {
            // Keeps error values to at most 256 characters, whatever the property name sent.
            return value.Length <= 256 ? value : value.Substring(0, 256);
        }

        static CstSdkException Invalid(string message)
        {
            return new CstSdkException("invalid_request", message);
        }
    }
}
