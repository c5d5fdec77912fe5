/*
 * Decides which connector, if any, should receive CAD incident writes by comparing an agent's
 * configured connector records with the live connector instances. FindActive picks the first live
 * write-capable connector whose current configuration matches the configured record and that
 * reports it is ready. IsConfigured checks only the configuration side, by id, active flag and a
 * type-name lookup. Configured returns the raw record for an id.
 */
using ObmeNo.Connectors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeNo.Core.Connections;

internal static class CadWriteConnectors
{
    public static ICadIncidentWriteCapability? FindActive(
        IEnumerable<IConnector> connectors,
        Models.AppConnect.ConnectorDto? configured,
        Func<Models.AppConnect.ConnectorDto, Models.AppConnect.ConnectorDto, bool> settingsChanged)
    {
        // A missing or inactive configured record yields no writer, even when a live connector
        // would otherwise match.
        if (configured == null || !configured.IsActive)
        {
            return null;
        }

        return connectors
            .OfType<ICadIncidentWriteCapability>()
            .FirstOrDefault(writer =>
            {
                // Writers that are not also IConnector instances, or whose Configuration is null,
                // are skipped. The name check is ordinal, so a case-only difference rejects the
                // match.
                if (writer is not IConnector { Configuration: { } activeConfiguration } ||
                    !activeConfiguration.IsActive ||
                    activeConfiguration.Id != configured.Id ||
                    !string.Equals(activeConfiguration.Name, configured.Name, StringComparison.Ordinal))
                {
                    return false;
                }

                // settingsChanged receives the live configuration first and the configured record
                // second.
                return !settingsChanged(activeConfiguration, configured) && writer.IsReadyForWrites;
            });
    }

    public static bool IsConfigured(
        Models.AppConnect.AgentDto? agent,
        int connectorId,
        IReadOnlyDictionary<string, Type> connectorTypes)
    {
        if (agent == null)
        {
            return false;
        }

        // A connector type name absent from connectorTypes counts as not configured instead of
        // throwing.
        return agent.Connectors.Any(connector =>
            connector.Id == connectorId &&
            connector.IsActive &&
            connectorTypes.TryGetValue(connector.Type, out var connectorType) &&
            typeof(ICadIncidentWriteCapability).IsAssignableFrom(connectorType) &&
            typeof(IServiceConnector).IsAssignableFrom(connectorType));
    }

    public static Models.AppConnect.ConnectorDto? Configured(
        Models.AppConnect.AgentDto? agent,
        int connectorId)
    {
        if (agent == null)
        {
            return null;
        }

        // Ignores IsActive and type, and returns null when no record has this id.
        return agent.Connectors.FirstOrDefault(connector => connector.Id == connectorId);
    }
}
