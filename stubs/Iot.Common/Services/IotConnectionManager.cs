// Stand-in for the maker's device-connection library (Iot.Common): opens serial ports
// (System.IO.Ports) and TCP connections (sockets) and runs each as an IotDevice.
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Iot.Common.Interface;

namespace Iot.Common.Services;

public class IotConnectionManager : IIotConnectionManager
{
    private readonly List<IotDevice> devices = [];

    public event EventHandler<IotDevice>? OnDevice;

    public IotDevice ConnectSerial(string port, int baudRate)
    {
        var serial = new SerialPort(port, baudRate);
        serial.Open();
        return Run(new IotClient($"{port} @ {baudRate}", serial.BaseStream, serial));
    }

    public async Task<IotDevice> ConnectTcpAsync(string address, int port)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(address, port);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        return ConnectTcp(client);
    }

    public IotDevice ConnectTcp(TcpClient client)
        => Run(new IotClient($"TCP {client.Client.RemoteEndPoint}", client.GetStream(), client));

    public void DisconnectAll()
    {
        List<IotDevice> connected;
        lock (devices)
            connected = devices.ToList();
        foreach (var device in connected)
            device.Client?.Disconnect();
    }

    /// <summary>
    /// Hands the device on before it reads, so handlers see all of its data.
    /// </summary>
    private IotDevice Run(IotClient client)
    {
        var device = new IotDevice(client);
        lock (devices)
            devices.Add(device);
        client.OnConnection += (s, e) => { lock (devices) devices.Remove(device); };
        OnDevice?.Invoke(this, device);
        device.Start();
        return device;
    }
}

public class TcpServer(IIotConnectionManager manager) : ITcpServer
{
    private TcpListener? listener;

    public void StartServer(int port)
    {
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        _ = AcceptAsync(listener);
    }

    private async Task AcceptAsync(TcpListener server)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await server.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return; // stopped: no new connections are accepted
            }
            try
            {
                manager.ConnectTcp(client);
            }
            catch (Exception)
            {
                client.Dispose();
            }
        }
    }

    public void Dispose()
    {
        var server = listener;
        listener = null;
        server?.Stop();
    }
}
