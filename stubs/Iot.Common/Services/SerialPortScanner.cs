// Stand-in for the maker's device-connection library (Iot.Common): lists the serial ports from
// System.IO.Ports, named after their device on Windows.
using System.IO.Ports;
using System.Management;
using Iot.Common.Models.Serial;

namespace Iot.Common.Services;

public static class SerialPortScanner
{
    /// <summary>
    /// Baud rates offered for serial connections.
    /// </summary>
    public static string[] Bounds { get; } = ["9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600"];

    public static List<SerialPortInfo> ListSerialPorts()
    {
        var names = DeviceNames();
        return SerialPort.GetPortNames().Distinct().Order()
            .Select(p => new SerialPortInfo { Port = p, Title = names.GetValueOrDefault(p, p), Description = names.GetValueOrDefault(p, p) })
            .ToList();
    }

    /// <summary>
    /// Device names such as "USB to UART Bridge (COM3)" by port, from WMI on Windows.
    /// </summary>
    private static Dictionary<string, string> DeviceNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return names;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var device in searcher.Get())
            {
                var name = device["Name"] as string ?? string.Empty;
                var start = name.LastIndexOf("(COM", StringComparison.Ordinal);
                var end = name.IndexOf(')', start + 1);
                if (end > start) names[name[(start + 1)..end]] = name;
            }
        }
        catch (ManagementException)
        {
        }
        return names;
    }
}
