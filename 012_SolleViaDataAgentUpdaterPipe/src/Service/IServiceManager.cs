namespace SolleVia.DataAgent.UpdaterPipe.Service;

/// <summary>The state of a service, with the values the service control manager uses.</summary>
public enum ServiceState
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

/// <summary>When a service is started, with the values the service control manager uses.</summary>
public enum ServiceStartType
{
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
}

/// <summary>Administers services: their configuration, their state and their processes.</summary>
public interface IServiceManager
{
    ServiceConfiguration GetConfiguration(string service);

    ServiceStatus GetStatus(string service);

    void SetImagePath(string service, string imagePath);

    void SetStartType(string service, ServiceStartType startType);

    ServiceFailureActions GetFailureActions(string service);

    void SetFailureActions(string service, ServiceFailureActions actions);

    void Start(string service);

    void RequestStop(string service);

    /// <summary>The running process with this id, or null when there is none.</summary>
    IProcessHandle? OpenProcess(int processId);
}

/// <summary>A process opened to learn whether it has ended, and to end it.</summary>
public interface IProcessHandle : IDisposable
{
    bool HasExited { get; }

    void Kill();
}
