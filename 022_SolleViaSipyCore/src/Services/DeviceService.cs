/*
 * Lists the capture devices SharpPcap reports and turns each one into a DeviceInfo holding its
 * name, its description and its MAC address as text.
 */
using SolleVia.Sipy.Core.Models;
using PacketDotNet;
using SharpPcap;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolleVia.Sipy.Core.Services;

public class DeviceService
{
    /// <summary>
    /// Select is deferred, so the device list is read only when the caller enumerates the result; a
    /// device with no MAC address gets an empty string rather than null.
    /// </summary>
    public IEnumerable<DeviceInfo> GetCaptureDevices() => CaptureDeviceList.Instance.Select(device => new DeviceInfo
                                                                                                       {
                                                                                                           Name        = device.Name,
                                                                                                           Description = device.Description,
                                                                                                           MacAddress  = device.MacAddress is null ? String.Empty : device.MacAddress.ToString()
                                                                                                       });
}
