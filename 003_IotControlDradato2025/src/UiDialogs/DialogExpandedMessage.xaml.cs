/*
 * Shows a single toast message with its details. The message is held as the DataContext, so the
 * XAML binds straight to it, and Message reads back null for anything else.
 */
using System.Windows;
using IotControlDradato2025.UiModels.Messages;
using MahApps.Metro.Controls;

namespace IotControlDradato2025.UiDialogs;

/// <summary>
/// Shows a toast message with its details
/// </summary>
public partial class DialogExpandedMessage : MetroWindow
{
    public DialogExpandedMessage()
    {
        InitializeComponent();
    }

    public UiMessage? Message
    {
        get => DataContext as UiMessage;
        set => DataContext = value;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
