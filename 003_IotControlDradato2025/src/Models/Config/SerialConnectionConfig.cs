using System.Text.Json.Serialization;

namespace IotControlDradato2025.Models.Config;

/// <summary>
/// Save used hosts
/// </summary>
public class SerialConnectionConfig
{
    /// <summary>
    /// Port
    /// </summary>
    public string Port { get; set; } = string.Empty;

    /// <summary>
    /// Info
    /// </summary>
    public string Info { get; set; } = string.Empty;

    /// <summary>
    /// Boundrate
    /// </summary>
    public int BoundRate { get; set; } = 115200;

    /// <summary>
    /// Only saved!
    /// </summary>
    [JsonIgnore]
    public bool IsValid => !string.IsNullOrEmpty(Port) && !string.IsNullOrEmpty(Info);
}
