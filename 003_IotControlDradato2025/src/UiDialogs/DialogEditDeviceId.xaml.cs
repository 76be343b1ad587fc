using System.Windows;
using IotControlDradato2025.UiModels;
using MahApps.Metro.Controls;

namespace IotControlDradato2025.UiDialogs;

/// <summary>
/// Renames a device type or status code
/// </summary>
public partial class DialogEditDeviceId : MetroWindow
{
    private DeviceIdDefinition data = new();

    public DialogEditDeviceId()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The definition to rename; OK writes the new name into it
    /// </summary>
    public DeviceIdDefinition Data
    {
        get => data;
        set
        {
            data = value;
            txtCode.Text = $"Code {value.Code}";
            txtName.Text = value.Name;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        data.Name = txtName.Text.Trim();
        DialogResult = true;
    }
}
