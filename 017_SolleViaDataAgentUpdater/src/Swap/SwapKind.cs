/*
 * Names the direction a swap runs, serialized by name.
 */
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.Updater.Swap;

[JsonConverter(typeof(JsonStringEnumConverter<SwapKind>))]
internal enum SwapKind
{
    Upgrade,
    Rollback,
}
