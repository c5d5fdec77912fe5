namespace ObmeNo.Core.AgentUpdater;

/// <summary>Reads an updater version (a product version or a version folder's name).</summary>
internal static class UpdaterVersions
{
    /// <summary>Null when the text is not a version; build metadata after '+' is ignored.</summary>
    public static Version? Parse(string? text)
        => Version.TryParse(text?.Split('+')[0], out var version) ? version : null;
}
