namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>
/// What an unchanged consumer does when a provider it binds to changes version; Unchanged is the
/// default of a binding that states none.
/// </summary>
public enum ConnectorDependentActionKind
{
    Unchanged,
    LiveUnloadReload,
    TargetedRestart
}

public enum ConnectorGenerationLeaseReleaseCondition
{
    AllConsumerLeasesReleased
}

public enum ConnectorRuntimeRollbackAction
{
    None,
    Reload,
    TargetedRestartOnPreviousPackageGraph
}

public enum ConnectorNewWorkCutoverCondition
{
    AllDependentActionsSucceeded
}

public enum ConnectorDrainCompletionCondition
{
    NoOutstandingGenerationLeases
}

public enum ConnectorDrainTimeoutAction
{
    ForceRetirePreviousGeneration
}

public enum ConnectorReleaseSetFailurePolicy
{
    RollbackEntireReleaseSet
}

public enum ConnectorInstallationState
{
    Active,
    Draining,
    Disabled
}

public enum ConnectorDependencyBindingState
{
    Bound,
    Draining,
    Released
}
