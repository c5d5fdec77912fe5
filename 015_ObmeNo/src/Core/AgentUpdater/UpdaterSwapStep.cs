using System.Text.Json.Serialization;

namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>
    /// Crossings of the unified update and rollback sequence's lifecycle.
    /// </summary>
    /// <remarks>
    /// Members are persisted by name, so their names must remain stable.
    /// </remarks>
    [JsonConverter(typeof(JsonStringEnumConverter<UpdaterSwapStep>))]
    internal enum UpdaterSwapStep
    {
        /// <summary>
        /// Replacing the updater binaries.
        /// </summary>
        Switching,

        /// <summary>
        /// Checking the health of the switched updater.
        /// </summary>
        Checking,

        /// <summary>Undoing the staged binaries.</summary>
        Reverting,
    }
}
