using ObmeNo.Models.Realtime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObmeNo.Controllers;

/// <summary>
/// Provides endpoints for interacting with serial ports
/// </summary>
[ApiController]
[Route("serialport")]
public class SerialPortController : ControllerBase
{
    /// <summary>
    /// Gets a list of all serial ports on the machine
    /// </summary>
    /// <returns>List of serial port information</returns>
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<SerialPort>), StatusCodes.Status200OK)]
    public ActionResult<List<SerialPort>> Get()
    {
        // Any failure while listing ports, including from the OS port query, becomes a 424 problem
        // response rather than an unhandled 500.
        try
        {
            return Ok(EnumeratePorts());
        }
        catch (Exception ex)
        {
            return Problem(ex.Message, null, StatusCodes.Status424FailedDependency, "Error");
        }
    }

    /// <summary>
    /// Enumerates all available serial ports and colocates their port names with detailed descriptions.
    /// </summary>
    /// <remarks>On macOS and Linux, this method also scans for virtual serial ports and pseudo-terminals.
    /// The returned list is sorted by port name in ascending order.</remarks>
    /// <returns>A list of serial port information, including each port's name and a description based on known device naming
    /// patterns.</returns>
    public static List<SerialPort> EnumeratePorts()
    {
        // Standard names go in first, so a virtual port with the same name is dropped rather than
        // duplicating one found by the runtime.
        var ports = new List<SerialPort>();

        // First, get standard .NET SerialPort names
        string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
        foreach (var name in portNames)
        {
            ports.Add(new SerialPort
            {
                Name = name,
                Description = GetPortDescription(name)
            });
        }

        // On macOS/Linux, also scan for virtual serial ports
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Virtual ports come back with fixed descriptions, so on a name clash the standard
            // entry's description from GetPortDescription is the one kept.
            var virtualPorts = ScanForVirtualPorts();

            foreach (var vp in virtualPorts)
            {
                // Add only if not already in list
                if (!ports.Any(p => p.Name == vp.Name))
                {
                    // The duplicate check is a linear scan per port; fine for a handful of ports,
                    // quadratic if the list grew large.
                    ports.Add(vp);
                }
            }
        }

        // Sort by name
        return ports.OrderBy(p => p.Name).ToList();
    }

    /// <summary>
    /// Only these directories are searched with the name patterns; /dev/pts is handled separately
    /// below.
    /// </summary>
    private static readonly string[] VirtualPortSearchPaths = ["/tmp"];

    /// <summary>
    /// Patterns follow Directory.GetFiles wildcard rules, so "pty*" also matches longer names
    /// starting with "pty".
    /// </summary>
    private static readonly string[] VirtualPortPatterns = ["vport*", "ttyV*", "pty*",];

    /// <summary>
    /// Scans common Unix system locations for virtual serial ports that may not be automatically detected.
    /// </summary>
    /// <remarks>This method searches predefined directories using several naming patterns to identify
    /// plausible virtual serial port devices, such as pseudoterminal pairs and virtual COM ports. Results are limited
    /// to avoid excessive enumeration in directories with many files. The returned list is a best-effort approximation
    /// and may include ports that are not fully functional for serial communication.</remarks>
    /// <returns>A list of serial port information for entries that appear to be virtual serial ports. The list is empty if no
    /// virtual ports are found.</returns>
    private static List<SerialPort> ScanForVirtualPorts()
    {
        var virtualPorts = new List<SerialPort>();

        // Check each search path
        foreach (var searchPath in VirtualPortSearchPaths)
        {
            // A missing directory is skipped quietly, so an empty list is a normal result.
            if (!System.IO.Directory.Exists(searchPath)) continue;
            foreach (var pattern in VirtualPortPatterns)
            {
                // The try sits per pattern, so one failing pattern still lets the others run.
                try
                {
                    // Only regular directory entries are returned here; each is then filtered by
                    // IsSerialDevice.
                    var files = System.IO.Directory.GetFiles(searchPath, pattern);
                    foreach (var file in files)
                    {
                        // Check if it's actually a device (not a regular file)
                        if (IsSerialDevice(file))
                        {
                            virtualPorts.Add(new SerialPort
                            {
                                Name = file,
                                Description = "Virtual Serial Port (socat/pty)"
                            });
                        }
                    }
                }
                catch
                {
                    // Skip inaccessible directories
                }
            }
        }

        // Also check /dev/pts for pseudo-terminals (limited to prevent hang)
        if (System.IO.Directory.Exists("/dev/pts"))
        {
            // Only entries with purely numeric names are kept, which drops non-terminal entries
            // such as ptmx; at most 20 are listed.
            try
            {
                // Get PTS files but limit to first 20 to prevent hanging
                var ptsFiles = System.IO.Directory.GetFiles("/dev/pts")
                    .Where(f => int.TryParse(System.IO.Path.GetFileName(f), out _)) // Only numeric PTS
                    .Take(20); // Limit to prevent hanging

                // These entries are added without the IsSerialDevice check, so any numeric entry
                // counts.
                foreach (var file in ptsFiles)
                {
                    virtualPorts.Add(new SerialPort
                    {
                        Name = file,
                        Description = "Pseudo-Terminal"
                    });
                }
            }
            catch
            {
                // Skip if inaccessible
            }
        }

        return virtualPorts;
    }

    /// <summary>
    /// Determines whether the specified file path represents a recognized serial port device.
    /// </summary>
    /// <remarks>This method checks if the file is a valid serial device by verifying its existence and, if
    /// it is a symbolic link, resolving the link target. If any errors occur during the check, the method returns
    /// false.</remarks>
    /// <param name="path">The file system path to evaluate as a potential serial device.</param>
    /// <returns>true if the path refers to an existing file or a symbolic link that resolves to a valid serial device; otherwise,
    /// false.</returns>
    private static bool IsSerialDevice(string path)
    {
        try
        {
            // FileInfo does not touch the disk until a property is read, so errors show up in
            // LinkTarget or Exists and are caught below.
            var fileInfo = new System.IO.FileInfo(path);

            // Check if it's a symbolic link to a device
            if (fileInfo.LinkTarget != null)
            {
                var target = fileInfo.LinkTarget;
                // A link counts as a device only by its target text starting with "/dev/"; the
                // target is not checked for existence.
                if (target.StartsWith("/dev/"))
                {
                    return true; // Symlink to device (common for socat)
                }
            }

            // Check if file exists (actual devices appear as files)
            return fileInfo.Exists;
        }
        catch
        {
            // Any error, such as permission denied, treats the path as not a device.
            return false;
        }
    }
    /// <summary>
    /// Returns a descriptive label for the specified serial port name.
    /// </summary>
    /// <remarks>The returned description indicates the type or typical use of the serial port based on its
    /// name, such as USB, hardware, or virtual serial ports. The method does not verify the existence or accessibility
    /// of the specified port.</remarks>
    /// <param name="portName">The name of the serial port for which to obtain a description. Typically, this is a standard port name such
    /// as "COM1" or "/dev/ttyUSB0".</param>
    /// <returns>A string containing a user-friendly description of the specified serial port. Returns "Serial Port" if the port
    /// name does not match a known pattern.</returns>
    private static string GetPortDescription(string portName)
    {
        // Case-insensitive prefix checks run in order, so "/dev/ttyS" is tested only after the USB
        // and ACM prefixes have been ruled out.
        if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            return "Serial Port";
        }
        else if (portName.StartsWith("/dev/ttyUSB", StringComparison.OrdinalIgnoreCase))
        {
            return "USB Serial Adapter";
        }
        else if (portName.StartsWith("/dev/ttyACM", StringComparison.OrdinalIgnoreCase))
        {
            return "USB CDC ACM Device";
        }
        else if (portName.StartsWith("/dev/ttyS", StringComparison.OrdinalIgnoreCase))
        {
            return "Hardware Serial Port";
        }
        else if (portName.StartsWith("/dev/tty.", StringComparison.OrdinalIgnoreCase) ||
                 portName.StartsWith("/dev/cu.", StringComparison.OrdinalIgnoreCase))
        {
            // Both the tty. and cu. forms of a device map to the same label.
            return "macOS Serial Device";
        }
        else if (portName.StartsWith("/dev/pts/", StringComparison.OrdinalIgnoreCase))
        {
            return "Pseudo-Terminal";
        }
        else if (portName.StartsWith("/tmp/", StringComparison.OrdinalIgnoreCase))
        {
            return "Virtual Serial Port";
        }
        // Unknown names fall back to the same label as COM ports.
        return "Serial Port";
    }
}
