/*
 * Finds the COM port name of the serial adapter whose Plug and Play device ID contains the
 * driver's vendor and product IDs. It queries WMI Plug and Play entities and reads the port from
 * the entity's display name.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;

namespace 光泽度Pro.Service
{
    public partial class SerialPortService
    {
        /// <summary>
        /// 通过 WMI（Win32_PnPEntity）查找 CH340 串口（VID/PID 与驱动参数一致），返回 COM 口名；找不到返回 null。
        /// </summary>
        private string FindCH340Port()
        {
            // Each ID is formatted as four uppercase hex digits, matching the VID_xxxx&PID_xxxx
            // form of Windows device IDs.
            var hardwareId = $"VID_{CH340_VID:X4}&PID_{CH340_PID:X4}";
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

            foreach (ManagementBaseObject device in searcher.Get())
            {
                var deviceId = device["PNPDeviceID"] as string ?? "";
                if (!deviceId.Contains(hardwareId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: a name ending in "(COM5)" yields "COM5"; a name without that pattern is
                // skipped.
                var match = Regex.Match(device["Name"] as string ?? "", @"\((COM\d+)\)");
                if (match.Success)
                {
                    // The first match in WMI's enumeration order wins.
                    return match.Groups[1].Value;
                }
            }

            return null;
        }
    }
}
