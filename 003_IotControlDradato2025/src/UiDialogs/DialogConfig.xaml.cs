/*
 * Shows the TCP server port and the serial auto-connect list from the settings, checks the edits
 * and writes them back. The constructor fills the text boxes; Save validates the port, replaces
 * the list, saves, and only then closes with a true result.
 */
using System.Windows;
using IotControlDradato2025.Models;
using MahApps.Metro.Controls;

namespace IotControlDradato2025.UiDialogs;

/// <summary>
/// Edits and saves the settings
/// </summary>
public partial class DialogConfig : MetroWindow
{
    private readonly IotControlSettings settings;

    public DialogConfig(IotControlSettings settings)
    {
        InitializeComponent();
        this.settings = settings;
        txtPort.Text = settings.TcpServerPort.ToString();
        txtAutoConnect.Text = string.Join(Environment.NewLine, settings.SerialAutoConnect);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // TryParse rejects text that is not a number, and the bounds keep the port within 1 to
        // 65535; on failure the dialog stays open and the settings are left unchanged.
        if (!int.TryParse(txtPort.Text, out var port) || port < 1 || port > 65535)
        {
            MessageBox.Show(this, "The port is a number from 1 to 65535.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        settings.TcpServerPort = port;
        // One entry per line: splitting on '\n' with TrimEntries also strips the '\r' of Windows
        // line ends, and blank lines are dropped, so "COM3\r\n\r\nCOM5" gives [COM3, COM5].
        settings.SerialAutoConnect = txtAutoConnect.Text
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        settings.Save();
        DialogResult = true;
    }
}
