/*
 * Model for the TCP connect dialog: Address and Port start from the last used values and, once
 * ConnectTcpAsync completes, are stored back as the last TCP settings and saved.
 */
using Iot.Common;
using Iot.Common.Interface;
using IotControlDradato2025.Models;
using IotControlDradato2025.Models.Config;

namespace IotControlDradato2025.UiModels;

/// <summary>
/// TCP connect: address and port, starting from the last used
/// </summary>
public class TcpConnection(IIotConnectionManager manager, IotControlSettings settings)
{
    public string Address { get; set; } = settings.LastTcp.Address;

    public int Port { get; set; } = settings.LastTcp.Port;

    public async Task<IotDevice> ConnectAsync()
    {
        var device = await manager.ConnectTcpAsync(Address, Port);
        // Not reached when the connect throws, so an address that failed is never saved.
        settings.LastTcp = new TcpConnectionConfig { Address = Address, Port = Port };
        settings.Save();
        return device;
    }
}
