/*
 * Fills a connector variable's dropdown options with the machine's packet-capture devices, but
 * only when the variable is active for the current configuration. Device listing goes through a
 * replaceable delegate; the public constructor uses the SharpPcap enumeration. When enumeration
 * fails, the variable keeps whatever options it had and a warning is logged. A missing native
 * runtime is logged once per run of failures, and other errors are logged every time.
 */
namespace ObmeNo.Core;

using ObmeNo.Models.Data;
using ObmeNo.Models.Realtime;
using SharpPcap;
using SharpPcap.LibPcap;
using Serilog;

/// <summary>
/// Discovers native network adapters only for active connector configuration.
/// </summary>
internal sealed class NetworkInterfaceOptionsDiscovery
{
    private readonly ILogger _logger;
    private readonly Func<IReadOnlyList<SelectOption>> _enumerateOptions;
    /// <summary>
    /// Flag that is 0 or 1 and is changed only through Interlocked. It allows one runtime-missing
    /// warning until an enumeration succeeds again.
    /// </summary>
    private int _runtimeUnavailableLogged;

    public NetworkInterfaceOptionsDiscovery(ILogger logger)
        : this(logger, EnumerateOptions)
    {
    }

    internal NetworkInterfaceOptionsDiscovery(
        ILogger logger,
        Func<IReadOnlyList<SelectOption>> enumerateOptions)
    {
        _logger = logger;
        _enumerateOptions = enumerateOptions;
    }

    public void Populate(
        ConnectorVariable variable,
        IReadOnlyCollection<ConnectorVariable> connectorVariables,
        IReadOnlyDictionary<string, string> defaultValues)
    {
        // An inactive variable keeps its current options, and no devices are enumerated.
        if (!IsActive(variable, connectorVariables, defaultValues))
        {
            return;
        }

        try
        {
            // On any exception this assignment does not happen, so the previous options stay.
            variable.Options = _enumerateOptions().ToList();
            // Resetting the flag lets a later load failure warn again.
            Interlocked.Exchange(ref _runtimeUnavailableLogged, 0);
        }
        catch (Exception exception) when (ContainsDllNotFoundException(exception))
        {
            // Exchange returns the old value, so only the caller that sees 0 logs the warning.
            if (Interlocked.Exchange(ref _runtimeUnavailableLogged, 1) == 0)
            {
                _logger.Warning(
                    "The native packet-capture runtime could not be loaded. {InstallHint} " +
                    "This runtime is required when an active connector uses packet capture. Variable: {Key}",
                    GetRuntimeInstallHint(),
                    variable.AttributeKey);
            }
        }
        catch (Exception exception)
        {
            // Unlike the missing-runtime case, this warning repeats on every failure and includes
            // the exception.
            _logger.Warning(
                exception,
                "Failed to enumerate network interfaces for variable {Key}",
                variable.AttributeKey);
        }
    }

    internal static bool IsActive(
        ConnectorVariable variable,
        IReadOnlyCollection<ConnectorVariable> connectorVariables,
        IReadOnlyDictionary<string, string> defaultValues)
    {
        return ConnectorVariableVisibilityEvaluator.IsActive(variable, connectorVariables, defaultValues);
    }

    private static string GetRuntimeInstallHint()
    {
        return OperatingSystem.IsWindows() ?
            "Install Npcap in WinPcap API-compatible mode." :
            "Install the platform libpcap runtime package.";
    }

    private static bool ContainsDllNotFoundException(Exception exception)
    {
        // Walks the whole inner-exception chain, so a DllNotFoundException wrapped inside other
        // exceptions still matches.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is DllNotFoundException)
            {
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<SelectOption> EnumerateOptions()
    {
        var devices = CaptureDeviceList.New();
        return devices.Select(device =>
        {
            // A friendly name comes only from a LibPcapLiveDevice that has an interface; any other
            // device gets an empty one.
            var friendly = device is LibPcapLiveDevice libPcapDevice
                ? libPcapDevice.Interface?.FriendlyName ?? string.Empty
                : string.Empty;

            // For example, friendly "Ethernet" with name "eth0" gives the label "Ethernet (eth0)",
            // and without a friendly name the label is "eth0". The value is always the device
            // name.
            var label = !string.IsNullOrEmpty(friendly)
                ? $"{friendly} ({device.Name})"
                : device.Name;

            return new SelectOption { Value = device.Name, Label = label };
        }).ToList();
    }
}
