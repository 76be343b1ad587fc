using IotControlDradato2025.Models.Config;
using System.Text.Json;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Selvaria.Logging;
using Iot.Common.Models.Serial;

namespace IotControlDradato2025.Models;

/// <summary>
/// Settings
/// </summary>
public class IotControlSettings
{
    /// <summary>
    /// Save widgets for device
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="widgets"></param>
    public void SaveDeviceWidgets(string deviceId, IEnumerable<(int fieldId, bool isValue, int order)> widgets)
    {
        // Any earlier entry for this device is dropped first, so each device id keeps exactly one
        // layout.
        DeviceWidgets.RemoveAll(r => r.DeviceId == deviceId);

        var config = new DeviceWidgetsConfig
        {
            DeviceId = deviceId,
            Widgets = widgets.Select(w => new WidgetConfig { FieldId = w.fieldId, IsValue = w.isValue, Order = w.order }).ToList()
        };

        DeviceWidgets.Add(config);

        // Every save writes the whole settings file, including window position and last
        // connections.
        Save();
    }

    /// <summary>
    /// get for device widgets
    /// </summary>
    /// <param name="deviceId"></param>
    /// <returns></returns>
    public List<WidgetConfig> GetDeviceWidgets(string deviceId)
    {
        var config = DeviceWidgets.FirstOrDefault(d => d.DeviceId == deviceId);
        // Widgets are returned sorted by Order, whatever order they were saved in. An unknown
        // device gives an empty list, never null.
        var widgets = config?.Widgets.OrderBy(w => w.Order).ToList() ;

        return widgets ?? new List<WidgetConfig>();
    }

    /// <summary>
    /// Save
    /// </summary>
    public void Save()
    {
        // The path is relative to the current working directory. Only Load creates the Data
        // folder, so Save assumes Load ran first.
        var path = Path.GetFullPath("Data/settings.json");
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Load settings
    /// </summary>
    /// <returns></returns>
    public static IotControlSettings Load()
    {
        var path = Path.GetFullPath("Data/settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);

            // If the file deserializes to null, defaults are used. Invalid JSON throws instead of
            // falling back.
            var settins = JsonSerializer.Deserialize<IotControlSettings>(json);
            if (settins != null) return settins;
        }

        return new IotControlSettings();

    }


    /// <summary>
    /// Config for serial port used
    /// </summary>
    public SerialConnectionConfig LastSerial { get; set; } = new();

    /// <summary>
    /// Config for tcp device
    /// </summary>
    public TcpConnectionConfig LastTcp    { get; set; } = new();

    /// <summary>
    /// Main window
    /// </summary>
    public PositionConfig MainWindowPos { get; set; } = new();

    /// <summary>
    /// Tcp server port (30880 is default)
    /// </summary>
    public int TcpServerPort { get; set; } = 30880;

    /// <summary>
    /// Auto connect list, if usb serial device is attached
    /// </summary>
    public List<string> SerialAutoConnect { get; set; } =
    [
        "USB to UART Bridge", // Silabs 
    ];

    /// <summary>
    /// Saved widgets
    /// </summary>
    public List<DeviceWidgetsConfig> DeviceWidgets { get; set; } = [];
}
