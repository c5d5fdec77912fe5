namespace ObmeNo.Core.AgentUpdater;

/// <summary>What the relay last heard from the updater's polling channel.</summary>
/// <param name="LastRequestAt">When the most recent updater request arrived, on the relay's clock.</param>
/// <param name="Version">The <c>GWAgentUpdater.exe</c> version the request carried, absent when it named none.</param>
/// <param name="ProtocolVersion">The updater/agent protocol version the request carried.</param>
/// <param name="Ready">Whether the updater reported itself ready, absent when the request did not say.</param>
public sealed record UpdaterContact(
    DateTimeOffset LastRequestAt,
    string? Version,
    int ProtocolVersion,
    bool? Ready = null);
