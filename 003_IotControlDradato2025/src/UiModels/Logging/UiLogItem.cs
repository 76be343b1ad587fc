using Microsoft.Extensions.Logging;

namespace IotControlDradato2025.UiModels.Logging;

/// <summary>
/// One entry of the program's own log
/// </summary>
public class UiLogItem
{
    public DateTime TimeStamp { get; init; }

    public LogLevel Level { get; init; }

    public string Caller { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
