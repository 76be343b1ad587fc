using System.ComponentModel;
using Iot.Common;
using IotControlDradato2025.Models;

namespace IotControlDradato2025.UiModels;

/// <summary>
/// A connected device in its tab: its id with the names of its type and status
/// </summary>
public class DeviceUiModel : INotifyPropertyChanged, IDisposable
{
    public DeviceUiModel(IotDevice device, IotControlSettings settings)
    {
        Device = device;
        device.PropertyChanged += DeviceChanged;
        DeviceIdConverter.Instance.NamesChanged += Refresh;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IotDevice Device { get; }

    /// <summary>
    /// A copy, so an edit takes effect only once it is added to the converter
    /// </summary>
    public DeviceIdDefinition StatusDef => DeviceIdConverter.Instance.GetStatus(Device.Status ?? 0);

    public DeviceIdDefinition DeviceTypeDef => DeviceIdConverter.Instance.GetDeviceType(Device.DeviceType ?? 0);

    public string Title => $"{(Device.Id.Length > 0 ? Device.Id : Device.Client?.Description)} ({DeviceTypeDef.Name}, {StatusDef.Name})";

    public void UpdateStatusUi() => Changed(nameof(StatusDef), nameof(Title));

    public void UpdateDeviceTypeUi() => Changed(nameof(DeviceTypeDef), nameof(Title));

    public void Dispose()
    {
        Device.PropertyChanged -= DeviceChanged;
        DeviceIdConverter.Instance.NamesChanged -= Refresh;
    }

    private void DeviceChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void Refresh() => Changed(nameof(StatusDef), nameof(DeviceTypeDef), nameof(Title));

    private void Changed(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
