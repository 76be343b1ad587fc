/*
 * Log model: each entry from the log writer is appended to Items on the UI thread, and the default
 * collection view of Items is filtered by caller and message text. Setting either filter re-runs
 * the filter over all entries and raises PropertyChanged for that property.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using Selvaria.Logging.Interfaces;

namespace IotControlDradato2025.UiModels.Logging;

/// <summary>
/// The program's own log for LogControl: every entry is kept in Items, the filters choose the
/// shown ones
/// </summary>
public class UiLogManager : INotifyPropertyChanged
{
    private string filterCaller = string.Empty;
    private string filterMessage = string.Empty;
    private string levelHeader = "Level";

    /// <summary>
    /// Created on the UI thread; entries arrive from the log writer's thread
    /// </summary>
    public UiLogManager(ILogWriter writer)
    {
        var dispatcher = Application.Current.Dispatcher;
        // The filter is set on the default view, the one a control bound directly to Items uses.
        CollectionViewSource.GetDefaultView(Items).Filter = IsShown;
        // BeginInvoke queues the add without blocking the writer's thread, because a bound
        // ObservableCollection must be changed on its dispatcher thread.
        writer.OnLog += (s, e) => dispatcher.BeginInvoke(() => Items.Add(new UiLogItem
        {
            TimeStamp = e.Timestamp,
            Level = e.LogLevel,
            Caller = e.Category,
            Message = e.Message
        }));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<UiLogItem> Items { get; } = [];

    public string FilterCaller
    {
        get => filterCaller;
        set { filterCaller = value; Refresh(); }
    }

    public string FilterMessage
    {
        get => filterMessage;
        set { filterMessage = value; Refresh(); }
    }

    public string LevelHeader
    {
        get => levelHeader;
        set { levelHeader = value; Changed(); }
    }

    /// <summary>
    /// Contains with an empty filter returns true, so empty filters show every entry; matching
    /// ignores case, so the filter "tcp" shows the caller "TcpServer".
    /// </summary>
    private bool IsShown(object item)
        => item is UiLogItem log
           && log.Caller.Contains(filterCaller, StringComparison.OrdinalIgnoreCase)
           && log.Message.Contains(filterMessage, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With CallerMemberName, the calling setter's name, FilterCaller or FilterMessage, becomes the
    /// property reported as changed.
    /// </summary>
    private void Refresh([CallerMemberName] string? name = null)
    {
        CollectionViewSource.GetDefaultView(Items).Refresh();
        Changed(name);
    }

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
