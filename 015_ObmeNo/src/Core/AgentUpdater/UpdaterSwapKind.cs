/*
 * Names the kind of updater swap; JSON stores the member name.
 */
using System.Text.Json.Serialization;

namespace ObmeNo.Core.AgentUpdater
{
    [JsonConverter(typeof(JsonStringEnumConverter<UpdaterSwapKind>))]
    internal enum UpdaterSwapKind
    {
        Install,

        Rollback,
    }
}
