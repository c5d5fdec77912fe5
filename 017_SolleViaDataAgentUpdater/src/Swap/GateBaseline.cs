namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>Readiness facts captured from the pre-start baseline: whether configuration was applied,
/// how many connectors were omitted, and which connectors were running.</summary>
internal sealed record GateBaseline
{
    /// <summary>
    /// Plain positional record spelled out by hand; the parameter names match the properties so the
    /// deconstruction order matches the construction order.
    /// </summary>
    public GateBaseline(bool ConfigurationApplied, int ConnectorsOmitted, IReadOnlyList<int> RunningConnectorIds)
    {
        this.ConfigurationApplied = ConfigurationApplied;
        this.ConnectorsOmitted = ConnectorsOmitted;
        this.RunningConnectorIds = RunningConnectorIds;
    }

    public bool ConfigurationApplied { get; init; }
    public int ConnectorsOmitted { get; init; }
    /// <summary>
    /// The list is stored as given, with no copy taken here, so it is only as fixed as what the
    /// caller passed in.
    /// </summary>
    public IReadOnlyList<int> RunningConnectorIds { get; init; }

    /// <summary>
    /// Yields the three facts in constructor order, so positional patterns and tuple deconstruction
    /// line up with the constructor.
    /// </summary>
    public void Deconstruct(out bool ConfigurationApplied, out int ConnectorsOmitted, out IReadOnlyList<int> RunningConnectorIds)
    {
        ConfigurationApplied = this.ConfigurationApplied;
        ConnectorsOmitted = this.ConnectorsOmitted;
        RunningConnectorIds = this.RunningConnectorIds;
    }
}
