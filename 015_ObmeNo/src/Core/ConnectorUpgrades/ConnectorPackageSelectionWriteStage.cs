namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Names the stages of writing the package selection state.
/// </summary>
internal enum ConnectorPackageSelectionWriteStage
{
    /// <summary>The temporary file was flushed.</summary>
    TemporaryFileFlushed,
}
