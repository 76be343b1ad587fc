/*
 * Model for the serial connect dialog. It lists the ports found at construction, preselects the
 * last used port and baud rate from the settings, and connects through the connection manager. A
 * connect that returns stores its port and rate as the new last serial settings and saves them.
 */
using Iot.Common;
using Iot.Common.Interface;
using Iot.Common.Models.Serial;
using Iot.Common.Services;
using IotControlDradato2025.Models;
using IotControlDradato2025.Models.Config;

namespace IotControlDradato2025.UiModels;

/// <summary>
/// Serial connect: the ports and baud rates, starting from the last used
/// </summary>
public class SerialConnections
{
    private readonly IIotConnectionManager manager;
    private readonly IotControlSettings settings;

    public SerialConnections(IIotConnectionManager manager, IotControlSettings settings)
    {
        this.manager = manager;
        this.settings = settings;
        Ports = SerialPortScanner.ListSerialPorts();
        // If the saved port is no longer listed, the first port is chosen; with no ports at all,
        // SelectedPort is null.
        SelectedPort = Ports.FirstOrDefault(p => p.Port == settings.LastSerial.Port) ?? Ports.FirstOrDefault();
        SelectedBaud = settings.LastSerial.BoundRate.ToString();
    }

    public List<SerialPortInfo> Ports { get; }

    public string[] BaudRates => SerialPortScanner.Bounds;

    public SerialPortInfo? SelectedPort { get; set; }

    public string SelectedBaud { get; set; }

    public int LastBaudRate => settings.LastSerial.BoundRate;

    public IotDevice Connect(SerialPortInfo port, int baudRate)
    {
        var device = manager.ConnectSerial(port.Port, baudRate);
        // Reached only after ConnectSerial returns, so a connect that throws leaves the last
        // settings unchanged.
        settings.LastSerial = new SerialConnectionConfig { Port = port.Port, Info = port.Title, BoundRate = baudRate };
        settings.Save();
        return device;
    }
}
