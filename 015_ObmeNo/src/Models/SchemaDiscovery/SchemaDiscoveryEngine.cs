/*
 * Database engines that schema discovery can target.
 */
using System.Text.Json.Serialization;

namespace ObmeNo.Models.SchemaDiscovery
{
    /// <summary>
    /// Serialized as member names, not numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SchemaDiscoveryEngine
    {
        SqlServer,
        Oracle
    }
}
