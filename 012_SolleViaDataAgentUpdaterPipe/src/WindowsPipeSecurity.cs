using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SolleVia.DataAgent.UpdaterPipe.Service;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>Ties the ends of the control pipe to the services that should hold them.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsPipeSecurity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafeHandle pipe, out uint processId);

    /// <summary>Whether the pipe's server is the running process of the named service.</summary>
    public static bool IsServedByService(NamedPipeClientStream pipe, string service)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcessId))
        {
            throw new Win32Exception();
        }

        return ServiceProcessId(service) is var processId && processId != 0 && processId == serverProcessId;
    }

    /// <summary>Whether the pipe's client is the running process of the named service.</summary>
    public static bool IsClientService(NamedPipeServerStream pipe, string service)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientProcessId))
        {
            throw new Win32Exception();
        }

        return ServiceProcessId(service) is var processId && processId != 0 && processId == clientProcessId;
    }

    /// <summary>Whether this process is the running process of the named service.</summary>
    public static bool IsCurrentProcessService(string service) =>
        ServiceProcessId(service) == Environment.ProcessId;

    private static int ServiceProcessId(string service)
    {
        var status = new WindowsServiceManager().GetStatus(service);
        return status.State == ServiceState.Running ? status.ProcessId : 0;
    }
}
