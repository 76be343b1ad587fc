using System.Collections.Concurrent;

namespace IotControlDradato2025.UiModels;

/// <summary>
/// A device type or status code with the name it is shown by
/// </summary>
public class DeviceIdDefinition
{
    public int Code { get; set; }

    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Names of device type and status codes, shared by every device
/// </summary>
public class DeviceIdConverter
{
    private readonly ConcurrentDictionary<int, string> statuses = new();
    private readonly ConcurrentDictionary<int, string> deviceTypes = new();

    public static DeviceIdConverter Instance { get; } = new();

    /// <summary>
    /// Raised when a code gets a new name, so every device with that code shows it
    /// </summary>
    public event Action? NamesChanged;

    public DeviceIdDefinition GetStatus(int code)
        => new() { Code = code, Name = statuses.GetValueOrDefault(code, $"Status {code}") };

    public DeviceIdDefinition GetDeviceType(int code)
        => new() { Code = code, Name = deviceTypes.GetValueOrDefault(code, $"Type {code}") };

    public void AddStatus(DeviceIdDefinition definition)
    {
        statuses[definition.Code] = definition.Name;
        NamesChanged?.Invoke();
    }

    public void AddDeviceType(DeviceIdDefinition definition)
    {
        deviceTypes[definition.Code] = definition.Name;
        NamesChanged?.Invoke();
    }
}
