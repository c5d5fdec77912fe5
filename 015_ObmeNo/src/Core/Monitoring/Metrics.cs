namespace ObmeNo.Core.Monitoring;

/// <summary>
/// Names of the agent's metrics, all published under the "gw-agent" meter.
/// </summary>
public static class Metrics
{
    public const string MeterName = "gw-agent";

    public const string ConnectorExecutions = "gw.agent.connector.executions";
    public const string ConnectorExecutionDuration = "gw.agent.connector.execution.duration";
    public const string ConnectorRecordsProcessed = "gw.agent.connector.records.processed";
    public const string ConnectorRecordsFailed = "gw.agent.connector.records.failed";
    public const string ConnectorSlaMinutes = "gw.agent.connector.sla.minutes";
    public const string ConnectorMode = "gw.agent.connector.mode";

    public const string RealtimeCallsStarted = "gw.agent.realtime.calls.started";
    public const string RealtimeCallsEnded = "gw.agent.realtime.calls.ended";
    public const string RealtimeCallsActive = "gw.agent.realtime.calls.active";

    public const string WebSocketConnections = "gw.agent.websocket.connections";
    public const string WebSocketDisconnections = "gw.agent.websocket.disconnections";
    public const string WebSocketErrors = "gw.agent.websocket.errors";

    public const string SiprecDirectBridgeItemsPublished = "gw.agent.siprec.direct_bridge.items.published";
    public const string SiprecDirectBridgeMediaDropped = "gw.agent.siprec.direct_bridge.media.dropped";
    public const string SiprecDirectBridgePublishFailures = "gw.agent.siprec.direct_bridge.publish.failures";
    public const string SiprecDirectBridgeQueueDepth = "gw.agent.siprec.direct_bridge.queue.depth";
    public const string SiprecDirectBridgePublishDuration = "gw.agent.siprec.direct_bridge.publish.duration";
    public const string SiprecDirectBridgeRoutingDecisions = "gw.agent.siprec.direct_bridge.routing.decisions";
    public const string SiprecDirectBridgeSubscriberOverload = "gw.agent.siprec.direct_bridge.subscriber.overload";
    public const string SiprecDirectBridgeSubscriberStaleCallCleanup = "gw.agent.siprec.direct_bridge.subscriber.stale_call_cleanup";

    public const string OpenScapeCstaOutcomes = "gw.agent.sipy.openscape_csta.outcomes";
    public const string OpenScapeCstaPositionSources = "gw.agent.sipy.openscape_csta.position_sources";
    public const string ViperFeedOutcomes = "gw.agent.sipy.viper_feed.outcomes";
}
