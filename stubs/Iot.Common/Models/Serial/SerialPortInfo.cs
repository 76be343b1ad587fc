// Stand-in for the maker's device-connection library (Iot.Common): a serial port as listed.
namespace Iot.Common.Models.Serial;

public class SerialPortInfo
{
    /// <summary>
    /// Port name, such as COM3 or /dev/ttyUSB0.
    /// </summary>
    public string Port { get; set; } = string.Empty;

    /// <summary>
    /// The device's name where the system gives one, else the port name.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public override string ToString() => Title;
}
