using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace SolleVia.DataAgent.UpdaterPipe.Service;

/// <summary>
/// Administers Windows services through the service control manager.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceManager : IServiceManager
{
    // Access masks for the service control manager, taken from winsvc.h.
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStart = 0x0010;
    private const uint ServiceStop = 0x0020;

    // "Unchanged" for a service type, a start type or an error control.
    private const uint ServiceNoChange = 0xFFFFFFFF;

    // InfoLevel values for QueryServiceConfig2 and ChangeServiceConfig2.
    private const uint ServiceConfigFailureActions = 2;

    // InfoLevel for QueryServiceStatusEx, which also reports the process identifier.
    private const int ScStatusProcessInfo = 0;

    // The control that asks a service to stop.
    private const uint ServiceControlStop = 0x00000001;

    // The winerror.h codes this class must tell apart from failures.
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorServiceRequestTimeout = 1053;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceNotActive = 1062;
    private const int ErrorServiceCannotAcceptControl = 1061;

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ServiceHandle OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ServiceHandle OpenServiceW(ServiceHandle manager, string serviceName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfigW(ServiceHandle service, nint buffer, uint size, out uint needed);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig2W(ServiceHandle service, uint infoLevel, nint buffer, uint size, out uint needed);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfigW(
        ServiceHandle service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPathName,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2W(ServiceHandle service, uint infoLevel, ref RawFailureActions info);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(ServiceHandle service, int infoLevel, out ServiceStatusProcess status, uint size, out uint needed);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceW(ServiceHandle service, uint argumentCount, nint arguments);

    [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
    private static extern bool ControlService(ServiceHandle service, uint control, out ServiceStatusBasic status);

    /// <summary>
    /// Reads the configuration of the named service.
    /// </summary>
    /// <param name="service">The service name.</param>
    /// <returns>The configuration that was read.</returns>
    public ServiceConfiguration GetConfiguration(string service)
    {
        using var handle = Open(service, ServiceQueryConfig);
        var configuration = Query(
            (pointer, size, out needed) => QueryServiceConfigW(handle, pointer, size, out needed));

        try
        {
            // The structure's string fields point into the same buffer, so the path must be copied
            // out before the buffer is freed in finally.
            var raw = Marshal.PtrToStructure<QueryServiceConfig>(configuration);
            return new ServiceConfiguration(
                Marshal.PtrToStringUni(raw.BinaryPathName) ?? string.Empty,
                (ServiceStartType)raw.StartType);
        }
        finally
        {
            Marshal.FreeHGlobal(configuration);
        }
    }

    /// <summary>
    /// Reads whether the named service is running.
    /// </summary>
    /// <param name="service">The service name.</param>
    /// <returns>The state that was read.</returns>
    public ServiceStatus GetStatus(string service)
    {
        using var handle = Open(service, ServiceQueryStatus);
        // SC_STATUS_PROCESS_INFO fills ServiceStatusProcess, whose ProcessId is zero while the
        // service has no running process.
        if (!QueryServiceStatusEx(handle, ScStatusProcessInfo, out var status, (uint)Marshal.SizeOf<ServiceStatusProcess>(), out _))
        {
            throw Failure("read the status of", service);
        }

        return new ServiceStatus((ServiceState)status.CurrentState, (int)status.ProcessId);
    }

    /// <summary>
    /// Points the named service at another executable, and its other settings at themselves.
    /// </summary>
    /// <param name="service">The service name.</param>
    /// <param name="imagePath">The new executable.</param>
    public void SetImagePath(string service, string imagePath)
    {
        // ServiceNoChange as the start type keeps the current start mode while only the executable
        // changes.
        Change(service, ServiceNoChange, imagePath);
    }

    /// <summary>
    /// Changes how the named service starts, leaving its executable alone.
    /// </summary>
    /// <param name="service">The service name.</param>
    /// <param name="startType">The new start type.</param>
    public void SetStartType(string service, ServiceStartType startType)
    {
        // A null image path leaves the executable as it is.
        Change(service, (uint)startType, null);
    }

    /// <summary>
    /// Reads what the service control manager does when the named service fails.
    /// </summary>
    /// <param name="service">The service name.</param>
    /// <returns>The failure actions that were read.</returns>
    public ServiceFailureActions GetFailureActions(string service)
    {
        using var handle = Open(service, ServiceQueryConfig);
        var configuration = Query(
            (pointer, size, out needed) => QueryServiceConfig2W(
                handle, ServiceConfigFailureActions, pointer, size, out needed));

        try
        {
            var raw = Marshal.PtrToStructure<RawFailureActions>(configuration);

            // The actions are an array the structure only points at, so each element is
            // read out at its own offset.
            var actions = new List<FailureAction>();
            // ActionCount comes from the service control manager; zero gives an empty list and a
            // null Actions pointer is then never read.
            for (var index = 0; index < (int)raw.ActionCount; index++)
            {
                var action = Marshal.PtrToStructure<ScAction>(
                    raw.Actions + (index * Marshal.SizeOf<ScAction>()));
                actions.Add(new FailureAction(action.Type, (int)action.Delay));
            }

            return new ServiceFailureActions((int)raw.ResetPeriod, actions);
        }
        finally
        {
            Marshal.FreeHGlobal(configuration);
        }
    }

    /// <summary>
    /// Makes the service control manager restart the named service when it fails.
    /// </summary>
    /// <param name="service">The service name.</param>
    /// <param name="actions">The failure actions to set.</param>
    public void SetFailureActions(string service, ServiceFailureActions actions)
    {
        // An empty list is replaced by the actions of ServiceFailureActions.None, so the array
        // below is built from that set and never from an empty list.
        var written = actions.Actions.Count > 0 ? actions.Actions : ServiceFailureActions.None.Actions;

        var size = Marshal.SizeOf<ScAction>();
        // The actions are laid out one after another in unmanaged memory, size bytes apart, as the
        // structure's Actions field expects; the block is freed in the finally below, after the
        // call that reads it.
        var array = Marshal.AllocHGlobal(size * written.Count);
        try
        {
            for (var index = 0; index < written.Count; index++)
            {
                // fDeleteOld is false because the memory is fresh from AllocHGlobal and holds no
                // earlier structure to release.
                Marshal.StructureToPtr(new ScAction
                {
                    Type = written[index].Type,
                    Delay = (uint)written[index].DelayMilliseconds,
                }, array + (index * size), false);
            }

            var raw = new RawFailureActions
            {
                ResetPeriod = (uint)actions.ResetPeriodSeconds,
                ActionCount = (uint)written.Count,
                Actions = array,
            };

            // A restart action can only be set with the right to start the service.
            using var handle = Open(service, ServiceChangeConfig | ServiceStart);
            if (!ChangeServiceConfig2W(handle, ServiceConfigFailureActions, ref raw))
            {
                throw Failure("set the failure actions of", service);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(array);
        }
    }

    /// <summary>
    /// Starts the named service, or does nothing when it is already running.
    /// </summary>
    /// <param name="service">The service name.</param>
    public void Start(string service)
    {
        using var handle = Open(service, ServiceStart);
        // ERROR_SERVICE_ALREADY_RUNNING makes Start idempotent: a service that is already running
        // counts as started.
        if (!StartServiceW(handle, 0, nint.Zero) && Marshal.GetLastWin32Error() != ErrorServiceAlreadyRunning)
        {
            throw Failure("start", service);
        }
    }

    /// <summary>
    /// Asks the named service to stop, and returns as soon as the request is accepted.
    /// </summary>
    /// <param name="service">The service name.</param>
    public void RequestStop(string service)
    {
        using var handle = Open(service, ServiceStop);
        if (ControlService(handle, ServiceControlStop, out _))
        {
            return;
        }

        // A service that is already told to stop counts as stopping.
        if (!StopIsLeftToCaller(Marshal.GetLastWin32Error()))
        {
            throw Failure("stop", service);
        }
    }

    /// <summary>
    /// Tells whether a failed stop request is still for the caller to sort out, rather
    /// than the caller's to report.
    /// </summary>
    /// <param name="error">The Win32 error the service control manager reported.</param>
    /// <returns>True when the outcome has to be decided by watching the service itself.</returns>
    internal static bool StopIsLeftToCaller(int error)
    {
        // A request timeout, a service that cannot accept the control (for example one already
        // stopping) and a service not running all leave the stop to be judged by watching the
        // service state.
        return error is ErrorServiceRequestTimeout or ErrorServiceCannotAcceptControl or ErrorServiceNotActive;
    }

    /// <summary>
    /// Opens the process with the given identifier.
    /// </summary>
    /// <param name="processId">The process identifier.</param>
    /// <returns>An object for asking the process how it ended, or null when no such process is running.</returns>
    public IProcessHandle? OpenProcess(int processId)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // No process runs under this identifier.
            return null;
        }

        try
        {
            // Asking for the handle up front tells a process that has already ended
            // from one that can still be waited for.
            _ = process.Handle;
            return new ProcessHandle(process);
        }
        catch (InvalidOperationException)
        {
            // The Process object is disposed on every path that does not hand it to a
            // ProcessHandle, which then owns it.
            process.Dispose();
            return null;
        }
        catch (Win32Exception error)
        {
            process.Dispose();
            throw new ServiceControlException(
                FormattableString.Invariant($"Could not open process {processId}."), error);
        }
    }

    /// <summary>
    /// Only the start type and the image path are passed; every other setting is given as
    /// ServiceNoChange or null, which the service control manager reads as "leave unchanged".
    /// </summary>
    private void Change(string service, uint startType, string? imagePath)
    {
        using var handle = Open(service, ServiceChangeConfig);
        if (!ChangeServiceConfigW(
                handle,
                ServiceNoChange,
                startType,
                ServiceNoChange,
                imagePath,
                null,
                nint.Zero,
                null,
                null,
                null,
                null))
        {
            throw Failure("change the configuration of", service);
        }
    }

    private static ServiceHandle Open(string service, uint access)
    {
        // The manager handle is closed when this method returns; the service handle opened through
        // it stays valid on its own.
        using var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager.IsInvalid)
        {
            throw Failure("connect to the service manager for", service);
        }

        var handle = OpenServiceW(manager, service, access);
        if (handle.IsInvalid)
        {
            // The failure is built before the handle is disposed, because closing the handle could
            // overwrite the last Win32 error the exception reads.
            var failure = Failure("open", service);
            handle.Dispose();
            throw failure;
        }

        return handle;
    }

    private delegate bool QueryCall(nint buffer, uint size, out uint needed);

    /// <summary>
    /// Returns unmanaged memory the caller owns and must free with Marshal.FreeHGlobal; on every
    /// failure path nothing is left allocated.
    /// </summary>
    private static nint Query(QueryCall call)
    {
        // The first call only asks for the size the answer needs, which is reported as
        // a failure for want of a buffer.
        if (call(nint.Zero, 0, out var size)
            || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
        {
            throw new ServiceControlException(
                "The service manager did not report the size of its answer.",
                new Win32Exception());
        }

        // The size reported by the first call is used as is, so a configuration that grows between
        // the two calls fails the second call instead of being retried.
        var pointer = Marshal.AllocHGlobal((int)size);
        if (!call(pointer, size, out _))
        {
            // The Win32Exception is built before FreeHGlobal so that it captures the error of the
            // failed query and not of anything done while freeing.
            var error = new Win32Exception();
            Marshal.FreeHGlobal(pointer);
            throw new ServiceControlException("The service manager query failed.", error);
        }

        return pointer;
    }

    private static ServiceControlException Failure(string action, string service)
    {
        return new ServiceControlException(
            FormattableString.Invariant($"Could not {action} the {service} service."),
            new Win32Exception());
    }

    /// <summary>
    /// A process opened through a running service manager.
    /// </summary>
    private sealed class ProcessHandle : IProcessHandle
    {
        private readonly Process process;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessHandle"/> class.
        /// </summary>
        /// <param name="process">The process.</param>
        public ProcessHandle(Process process)
        {
            this.process = process;
        }

        /// <summary>
        /// Gets a value indicating whether the process has ended.
        /// </summary>
        public bool HasExited => this.process.HasExited;

        /// <summary>
        /// Kills the process.
        /// </summary>
        public void Kill()
        {
            try
            {
                // Kill throws InvalidOperationException when the process has already exited, and
                // that is treated as done.
                this.process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception) when (this.process.HasExited)
            {
                // The process ended while it was being killed.
            }
        }

        /// <summary>
        /// Releases the process handle.
        /// </summary>
        public void Dispose()
        {
            this.process.Dispose();
        }
    }

    /// <summary>
    /// A service control manager or service handle.
    /// </summary>
    private sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceHandle"/> class.
        /// </summary>
        public ServiceHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Releases the underlying service control manager handle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            // The handle is zero or -1 only when invalid, and the SafeHandle base never calls
            // ReleaseHandle for those.
            return CloseServiceHandle(this.handle);
        }
    }

    /// <summary>
    /// The service configuration structure returned by QueryServiceConfig.
    /// </summary>
    private struct QueryServiceConfig
    {
        /// <summary>
        /// The service type code.
        /// </summary>
        public uint ServiceType;

        /// <summary>
        /// The service start type code.
        /// </summary>
        public uint StartType;

        /// <summary>
        /// The service error control code.
        /// </summary>
        public uint ErrorControl;

        /// <summary>
        /// The service executable path.
        /// </summary>
        public nint BinaryPathName;

        /// <summary>
        /// The service load ordering group.
        /// </summary>
        public nint LoadOrderGroup;

        /// <summary>
        /// The tag that identifies the service within its load ordering group.
        /// </summary>
        public uint TagId;

        /// <summary>
        /// The service dependencies.
        /// </summary>
        public nint Dependencies;

        /// <summary>
        /// The account the service runs under.
        /// </summary>
        public nint ServiceStartName;

        /// <summary>
        /// The service display name.
        /// </summary>
        public nint DisplayName;
    }

    /// <summary>
    /// The failure actions structure returned by QueryServiceConfig2, and given to
    /// ChangeServiceConfig2.
    /// </summary>
    private struct RawFailureActions
    {
        /// <summary>
        /// The seconds after which the failure count is reset.
        /// </summary>
        public uint ResetPeriod;

        /// <summary>
        /// Unused.
        /// </summary>
        public nint RebootMessage;

        /// <summary>
        /// Unused.
        /// </summary>
        public nint Command;

        /// <summary>
        /// The number of failure actions.
        /// </summary>
        public uint ActionCount;

        /// <summary>
        /// The failure actions, in the number given above.
        /// </summary>
        public nint Actions;
    }

    /// <summary>
    /// The action the service control manager takes for one failure.
    /// </summary>
    private struct ScAction
    {
        /// <summary>
        /// The action wanted.
        /// </summary>
        public int Type;

        /// <summary>
        /// The milliseconds to wait before taking it.
        /// </summary>
        public uint Delay;
    }

    /// <summary>
    /// The basic service status structure filled by ControlService.
    /// </summary>
    private struct ServiceStatusBasic
    {
        /// <summary>
        /// The service type code.
        /// </summary>
        public uint ServiceType;

        /// <summary>
        /// The current service state code.
        /// </summary>
        public uint CurrentState;

        /// <summary>
        /// The control codes the service accepts.
        /// </summary>
        public uint ControlsAccepted;

        /// <summary>
        /// The Win32 exit code the service reported as it stopped.
        /// </summary>
        public uint Win32ExitCode;

        /// <summary>
        /// The service specific exit code the service reported as it stopped.
        /// </summary>
        public uint ServiceSpecificExitCode;

        /// <summary>
        /// The checkpoint of a pending state change.
        /// </summary>
        public uint CheckPoint;

        /// <summary>
        /// The milliseconds to wait before calling again.
        /// </summary>
        public uint WaitHint;
    }

    /// <summary>
    /// The service status structure returned by QueryServiceStatusEx.
    /// </summary>
    private struct ServiceStatusProcess
    {
        /// <summary>
        /// The service type code.
        /// </summary>
        public uint ServiceType;

        /// <summary>
        /// The current service state code.
        /// </summary>
        public uint CurrentState;

        /// <summary>
        /// The control codes the service accepts.
        /// </summary>
        public uint ControlsAccepted;

        /// <summary>
        /// The Win32 exit code the service reported as it stopped.
        /// </summary>
        public uint Win32ExitCode;

        /// <summary>
        /// The service specific exit code the service reported as it stopped.
        /// </summary>
        public uint ServiceSpecificExitCode;

        /// <summary>
        /// The checkpoint of a pending state change.
        /// </summary>
        public uint CheckPoint;

        /// <summary>
        /// The milliseconds to wait before checking the state again.
        /// </summary>
        public uint WaitHint;

        /// <summary>
        /// The process executing the service.
        /// </summary>
        public uint ProcessId;

        /// <summary>
        /// The service flags.
        /// </summary>
        public uint ServiceFlags;
    }
}
