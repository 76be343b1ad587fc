// Stand-in for the maker's device-connection library (Iot.Common): connects devices over serial
// and TCP and hands each new one on through OnDevice.
using System.Net.Sockets;

namespace Iot.Common.Interface;

public interface IIotConnectionManager
{
    event EventHandler<IotDevice> OnDevice;

    IotDevice ConnectSerial(string port, int baudRate);

    Task<IotDevice> ConnectTcpAsync(string address, int port);

    /// <summary>
    /// Takes a device that connected to the TCP server.
    /// </summary>
    IotDevice ConnectTcp(TcpClient client);

    void DisconnectAll();
}

/// <summary>
/// Accepts devices on a TCP port until disposed.
/// </summary>
public interface ITcpServer : IDisposable
{
    void StartServer(int port);
}
