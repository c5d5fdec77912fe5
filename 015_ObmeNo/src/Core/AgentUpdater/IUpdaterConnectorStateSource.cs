using System;
using System.Collections.Generic;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>
    /// What the reporter reads from the service about itself. Abstracted so a test
    /// can hand the reporter a scripted source.
    /// </summary>
    public interface IUpdaterConnectorStateSource
    {
        /// <summary>When the service last re-read its configuration from the platform, or nothing if this process has not yet done so.</summary>
        DateTimeOffset? ConfigurationAppliedAt { get; }

        /// <summary>The connectors the service is currently tracking, with their in-memory metrics.</summary>
        IReadOnlyList<ConnectorHealth> GetConnectorHealth();

        /// <summary>
        /// Current live-media activity, reported alongside connector health so the updater can see
        /// whether media is in flight.
        /// </summary>
        SolleVia.DataAgent.UpdaterPipe.AgentActivity GetLiveMediaActivity();
    }
}
