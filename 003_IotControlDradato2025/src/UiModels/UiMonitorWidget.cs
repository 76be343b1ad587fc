namespace IotControlDradato2025.UiModels;

/// <summary>
/// A value shown in a monitor widget, edited before it is sent
/// </summary>
public class UiMonitorWidget
{
    public string Value { get; set; } = string.Empty;

    public string EditValue { get; set; } = string.Empty;

    public void CommitEdit() => Value = EditValue;

    public void CancelEdit() => EditValue = Value;
}
