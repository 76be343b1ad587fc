namespace IotControlDradato2025.Models.Config;

/// <summary>
/// Save tcp config for last host
/// </summary>
public class TcpConnectionConfig
{
    /// <summary>
    /// Address of last host
    /// </summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>
    /// Port of last host
    /// </summary>
    public int Port { get; set; } = 0;
}
