using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Wire options for the pull channel, bound from the worker service's own appsettings.
/// </summary>
public sealed class AgentUpgradePollOptions
{
    /// <summary>appsettings section name.</summary>
    public const string SectionName = "AgentUpgradePoll";

    /// <summary>Whether the channel is enabled; on by default.</summary>
    public bool Enabled { get; set; } = true;
}
