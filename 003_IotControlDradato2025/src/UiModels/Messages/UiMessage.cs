namespace IotControlDradato2025.UiModels.Messages;

/// <summary>
/// A toast message
/// </summary>
public class UiMessage
{
    public UiMessageType Type { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Shown on request in the expanded message
    /// </summary>
    public string? Details { get; init; }

    /// <summary>
    /// 0 keeps the message until it is acknowledged
    /// </summary>
    public int AutoDismissSeconds { get; init; }

    /// <summary>
    /// Called when the user clicks the message; true dismisses it
    /// </summary>
    public Func<UiMessage, bool>? Callback { get; init; }

    public DateTime Created { get; } = DateTime.Now;

    public object? CustomData { get; set; }

    public bool AutoDismissAborted { get; private set; }

    public void AbortAutoDismiss() => AutoDismissAborted = true;

    public bool IsDue(DateTime now)
        => AutoDismissSeconds > 0 && !AutoDismissAborted && (now - Created).TotalSeconds >= AutoDismissSeconds;
}
