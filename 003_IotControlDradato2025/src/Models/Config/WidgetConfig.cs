namespace IotControlDradato2025.Models.Config;

/// <summary>
/// Config for a widget
/// </summary>
public class WidgetConfig
{
    /// <summary>
    /// Field id
    /// </summary>
    public int FieldId { get; set; }

    /// <summary>
    /// Is value widget
    /// </summary>
    public bool IsValue { get; set; }

    /// <summary>
    /// Sort order
    /// </summary>
    public int Order { get; set; }
}

/// <summary>
/// Config for a device widgets
/// </summary>
public class DeviceWidgetsConfig
{
    /// <summary>
    /// Device id
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Widgets
    /// </summary>
    public List<WidgetConfig> Widgets { get; set; } = [];
}
