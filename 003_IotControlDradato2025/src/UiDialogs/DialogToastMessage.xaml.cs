/*
 * Window that lists the toast messages of UiToastMessages, its DataContext, at the bottom right of
 * the work area. A one-second timer dismisses messages whose auto-dismiss time has passed, and the
 * window closes itself once the collection is empty; closing stops the timer and unhooks the
 * collection handler. A click on a message runs its callback or dismisses it, and its details open
 * in a separate window.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IotControlDradato2025.UiModels.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace IotControlDradato2025.UiDialogs;

/// <summary>
/// Shows the toast messages in the corner of the screen until each is dismissed; closes when
/// none is left
/// </summary>
public partial class DialogToastMessage : Window
{
    private readonly UiToastMessages toaster;
    private readonly IServiceProvider services;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public DialogToastMessage(UiToastMessages toaster, IServiceProvider services)
    {
        InitializeComponent();
        this.toaster = toaster;
        this.services = services;
        DataContext = toaster;

        timer.Tick += (s, e) =>
        {
            // ToList copies the due messages first, because Dismiss removes items from the same
            // collection that is being enumerated.
            foreach (var message in toaster.Messages.Where(m => m.IsDue(DateTime.Now)).ToList())
                toaster.Dismiss(message);
        };
        toaster.Messages.CollectionChanged += MessagesChanged;
        // Repositions on every size change, so the window stays 10 pixels from the right and
        // bottom edges as messages are added or removed.
        SizeChanged += (s, e) =>
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth - 10;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 10;
        };
        Closed += (s, e) =>
        {
            timer.Stop();
            toaster.Messages.CollectionChanged -= MessagesChanged;
        };
        timer.Start();
    }

    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (toaster.Messages.Count == 0)
            Close();
    }

    private void Message_Click(object sender, MouseButtonEventArgs e)
    {
        // Without a callback, a click dismisses the message; with one, the message stays unless
        // the callback returns true.
        if ((sender as FrameworkElement)?.DataContext is UiMessage message
            && (message.Callback == null || message.Callback(message)))
            toaster.Dismiss(message);
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is UiMessage message)
            toaster.Dismiss(message);
    }

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not UiMessage message) return;
        var dlg = services.GetRequiredService<DialogExpandedMessage>();
        dlg.Message = message;
        // Owned by this window's owner rather than by this window, so the details stay open after
        // the toast window closes itself.
        dlg.Owner = Owner;
        dlg.Show();
    }
}
