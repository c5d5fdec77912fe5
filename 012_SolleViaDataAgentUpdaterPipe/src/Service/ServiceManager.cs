using System.Linq;

namespace SolleVia.DataAgent.UpdaterPipe.Service;

// The state a Windows service is in and the process it is running as, read from the service
// control manager.
public sealed record ServiceStatus(ServiceState State, int ProcessId);

// How the service control manager starts the service - which program it launches, with its
// arguments, and when.
public sealed record ServiceConfiguration(string ImagePath, ServiceStartType StartType);

// One action the service control manager takes when the service fails, and the delay before it.
// The type is a number the service control manager defines: none or restart.
public sealed record FailureAction(int Type, int DelayMilliseconds)
{
    public const int None = 0;
    public const int Restart = 1;
}

// What the service control manager does when the service fails: the reset period and the actions,
// the last of which repeats for every further failure. An empty list means no action at all.
public sealed record ServiceFailureActions(int ResetPeriodSeconds, IReadOnlyList<FailureAction> Actions)
{
    // No action on failure, with no reset period.
    public static ServiceFailureActions None { get; } = new(0, [new FailureAction(FailureAction.None, 0)]);

    public bool IsEquivalentTo(ServiceFailureActions other)
    {
        List<FailureAction> own = Effective();
        List<FailureAction> theirs = other.Effective();
        // Records compare by value, so two actions match when both their type and their delay are
        // equal.
        if (!own.SequenceEqual(theirs)) return false;

        // The last action repeats for every failure after the first, so with a single effective
        // action the reset period means nothing.
        return own.Count == 1 || ResetPeriodSeconds == other.ResetPeriodSeconds;
    }

    // The list in its effective form: a repeated trailing action adds nothing, and the delay of an
    // action that does nothing is zeroed. Two lists that normalize to the same thing mean the same
    // thing to the service control manager.
    private List<FailureAction> Effective()
    {
        // An empty list is read as the single None action, so empty and [None 0] compare as equal.
        var list = (Actions.Count > 0 ? Actions : None.Actions)
            .Select(action => action.Type == FailureAction.None ? action with { DelayMilliseconds = 0 } : action)
            .ToList();
        // Trimming happens after None delays are zeroed, so [Restart 1000, None 5, None 9] reduces
        // to [Restart 1000, None 0].
        while (list.Count > 1 && list[^1] == list[^2])
            list.RemoveAt(list.Count - 1);
        return list;
    }
}

// A service control manager operation that failed.
public sealed class ServiceControlException : Exception
{
    public ServiceControlException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

public static class ServiceManagerExtensions
{
    // Sets an image path and reads it back, so a write that did not take is a failure.
    public static void SetImagePathVerified(this IServiceManager services, string service, string imagePath)
    {
        services.SetImagePath(service, imagePath);
        // The comparison is exact and ordinal, so a read-back that differs only in case or spacing
        // is still treated as a failure.
        if (services.GetConfiguration(service).ImagePath != imagePath)
            throw new ServiceControlException("The service's ImagePath read back differently after it was set.");
    }

    // Sets a start type and reads it back, so a write that did not take is a failure.
    public static void SetStartTypeVerified(this IServiceManager services, string service, ServiceStartType startType)
    {
        services.SetStartType(service, startType);
        ServiceStartType actual = services.GetConfiguration(service).StartType;
        if (actual != startType)
            throw new ServiceControlException($"The service's start type reads back as {actual} after it was set to {startType}.");
    }

    // Sets failure actions and reads them back, so a write that did not take is a failure.
    public static void SetFailureActionsVerified(this IServiceManager services, string service, ServiceFailureActions actions)
    {
        services.SetFailureActions(service, actions);
        // The read-back only has to be equivalent, not identical, because the service control
        // manager may store an action list that differs from the one given but means the same.
        if (!services.GetFailureActions(service).IsEquivalentTo(actions))
            throw new ServiceControlException("The service's failure actions read back differently after they were set.");
    }
}
