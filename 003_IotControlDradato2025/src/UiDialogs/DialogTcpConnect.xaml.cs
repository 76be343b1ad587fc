/*
 * Connects through a bound TcpConnection by awaiting its connect, and closes with a true result on
 * success.
 */
using System.Windows;
using IotControlDradato2025.UiModels;
using MahApps.Metro.Controls;

namespace IotControlDradato2025.UiDialogs;

/// <summary>
/// Connects a TCP device
/// </summary>
public partial class DialogTcpConnect : MetroWindow
{
    private readonly TcpConnection model;

    public DialogTcpConnect(TcpConnection model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the connect runs so a second click cannot start another one. It is
        // re-enabled only on failure, because success closes the dialog.
        btnConnect.IsEnabled = false;
        try
        {
            await model.ConnectAsync();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            btnConnect.IsEnabled = true;
        }
    }
}
