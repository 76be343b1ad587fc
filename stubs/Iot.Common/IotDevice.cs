// Stand-in for the maker's device-connection library (Iot.Common): a device and its link.
// The protocol is kept plain: the device sends text lines "id=<text>", "type=<number>" and
// "status=<number>"; other lines are ignored. Once id, type and status have arrived the device's
// data is initialized.
using System.ComponentModel;
using Iot.Common.Models.Arguments;

namespace Iot.Common;

public class IotDevice : INotifyPropertyChanged
{
    public IotDevice(IotClient client)
    {
        Client = client;
    }

    public IotClient? Client { get; }
    public string Id { get; private set; } = string.Empty;
    public int? DeviceType { get; private set; }
    public int? Status { get; private set; }

    public event Action<IotDevice>? OnDataInitialized;
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool initialized;

    internal void Start()
    {
        _ = Client!.ReadLinesAsync(Receive);
    }

    private void Receive(string line)
    {
        var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return;
        switch (parts[0].ToLowerInvariant())
        {
            case "id":
                Id = parts[1];
                Changed(nameof(Id));
                break;
            case "type" when int.TryParse(parts[1], out var type):
                DeviceType = type;
                Changed(nameof(DeviceType));
                break;
            case "status" when int.TryParse(parts[1], out var status):
                Status = status;
                Changed(nameof(Status));
                break;
            default:
                return;
        }
        if (!initialized && Id.Length > 0 && DeviceType.HasValue && Status.HasValue)
        {
            initialized = true;
            OnDataInitialized?.Invoke(this);
        }
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A serial or TCP link: reads the device's lines until it ends or is disconnected.
/// </summary>
public class IotClient
{
    private readonly Stream stream;
    private readonly IDisposable link;
    private int closed;

    public IotClient(string description, Stream stream, IDisposable link)
    {
        Description = description;
        this.stream = stream;
        this.link = link;
    }

    public string Description { get; }

    public event EventHandler<IotConnectionArg>? OnConnection;

    internal async Task ReadLinesAsync(Action<string> received)
    {
        try
        {
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is { } line)
                received(line);
        }
        catch (Exception)
        {
            // A broken or closed link ends the device like a clean end of stream.
        }
        Disconnect();
    }

    public void Disconnect()
    {
        if (Interlocked.Exchange(ref closed, 1) == 1) return;
        link.Dispose();
        OnConnection?.Invoke(this, new IotConnectionArg(false));
    }
}
