/*
 * Record pairing a startup recovery condition with an optional package and a message.
 */
namespace ObmeNo.Core.ConnectorUpgrades
{
    internal sealed record ConnectorStartupRecoveryDiagnostic(
        ConnectorStartupRecoveryCondition Condition,
        string? PackageId,
        string Message);
}
