using System.Collections.ObjectModel;
using System.Windows;
using IotControlDradato2025.UiDialogs;
using Microsoft.Extensions.DependencyInjection;

namespace IotControlDradato2025.UiModels.Messages;

/// <summary>
/// Toast messages of the program, shown by DialogToastMessage over the main window
/// </summary>
public class UiToastMessages(IServiceProvider services)
{
    private DialogToastMessage? dialog;

    public ObservableCollection<UiMessage> Messages { get; } = [];

    public UiMessage Add(UiMessageType type, string title, string message)
        => Add(type, title, message, null, 0, null);

    /// <summary>
    /// May be called from any thread; the message is shown on the UI thread
    /// </summary>
    public UiMessage Add(UiMessageType type, string title, string message, string? details, int autoDismissSeconds, Func<UiMessage, bool>? callback)
    {
        var toast = new UiMessage
        {
            Type = type,
            Title = title,
            Message = message,
            Details = details,
            AutoDismissSeconds = autoDismissSeconds,
            Callback = callback
        };
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Messages.Add(toast);
            // Toasts belong to the visible main window; closing it leaves them unshown.
            if (dialog == null && Application.Current.MainWindow is { IsVisible: true } main)
            {
                dialog = services.GetRequiredService<DialogToastMessage>();
                dialog.Owner = main;
                dialog.Closed += (s, e) => dialog = null;
                dialog.Show();
            }
        });
        return toast;
    }

    public void Dismiss(UiMessage message) => Messages.Remove(message);
}
