/*
 * Connects the port and baud rate chosen in a SerialConnections model, which is also the
 * DataContext. AutoConnect does the same without the dialog and reports a failure as an error
 * toast. Connect_Click shows a failure in a message box and keeps the dialog open; the dialog
 * closes with a true result only after a successful connect.
 */
using System.Windows;
using Iot.Common.Models.Serial;
using IotControlDradato2025.UiModels;
using IotControlDradato2025.UiModels.Messages;
using MahApps.Metro.Controls;

namespace IotControlDradato2025.UiDialogs;

/// <summary>
/// Connects a serial device
/// </summary>
public partial class DialogSerialConnect : MetroWindow
{
    private readonly SerialConnections model;
    private readonly UiToastMessages toaster;

    public DialogSerialConnect(SerialConnections model, UiToastMessages toaster)
    {
        InitializeComponent();
        this.model = model;
        this.toaster = toaster;
        DataContext = model;
    }

    /// <summary>
    /// Connects a newly attached port at the last baud rate without asking
    /// </summary>
    public void AutoConnect(SerialPortInfo port)
    {
        try
        {
            // Uses the baud rate that was saved by the last successful connect.
            model.Connect(port, model.LastBaudRate);
        }
        catch (Exception ex)
        {
            toaster.Add(UiMessageType.Error, "Auto connect", $"{port.Title}: {ex.Message}");
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // SelectedBaud is text from the baud list, so it is parsed here; a null port or a rate
        // that does not parse keeps the dialog open.
        if (model.SelectedPort == null || !int.TryParse(model.SelectedBaud, out var baudRate))
        {
            MessageBox.Show(this, "Select a port and a baud rate.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            model.Connect(model.SelectedPort, baudRate);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
