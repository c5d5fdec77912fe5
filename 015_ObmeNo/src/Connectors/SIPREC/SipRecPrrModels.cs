/*
 * Newtonsoft.Json models in which each property is bound to an explicit JSON name. Every class
 * derives from PrrExtensibleObject, and PrrFullUser nests a PrrUser under "user".
 */
using Newtonsoft.Json;

namespace ObmeNo.Connectors.SIPREC
{
    public sealed class PrrFullUser : PrrExtensibleObject
    {
        [JsonProperty("user")]
        public PrrUser User { get; init; }
    }

    public sealed class PrrUser : PrrExtensibleObject
    {
        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; init; }
    }

    public sealed class PrrQueue : PrrExtensibleObject
    {
        [JsonProperty("name")]
        public string Name { get; init; }

        /// <summary>
        /// The JSON name keeps the uppercase "ID" spelling while the C# property is QueueId.
        /// </summary>
        [JsonProperty("queueID")]
        public string QueueId { get; init; }

        [JsonProperty("queueDirection")]
        public string QueueDirection { get; init; }
    }
}
