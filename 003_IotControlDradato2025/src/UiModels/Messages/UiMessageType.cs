namespace IotControlDradato2025.UiModels.Messages;

/// <summary>
/// Type where the message stay / active
/// </summary>
public enum UiMessageType
{
    /// <summary>
    /// Create by [new]
    /// Forbid to use in xaml [Type="Binding Path=.." DOES NOT WORK]
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Information, disappear after acknowledge it
    /// </summary>
    Information,

    /// <summary>
    /// Warning, disappear after acknowledge it
    /// </summary>
    Warning,

    /// <summary>
    /// Error, disappear after acknowledge it
    /// </summary>
    Error
}
