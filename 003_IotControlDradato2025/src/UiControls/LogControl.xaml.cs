using IotControlDradato2025.UiModels.Logging;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace IotControlDradato2025.UiControls;

/// <summary>
/// Interaktionslogik für LogControl.xaml
/// </summary>
public partial class LogControl : UserControl
{
    /// <summary>
    /// Creates the log control
    /// </summary>
    public LogControl()
    {
        InitializeComponent();
        // DataContext is usually still unset here, so the header is set again when the context
        // arrives.
        headerLevel.Header = (DataContext as UiLogManager)?.LevelHeader;
        this.PreviewKeyDown += LogControl_PreviewKeyDown;
    }

    /// <summary>
    /// Keyboard shortcuts
    /// </summary>
    private void LogControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A filter box keeps its own shortcuts, so Ctrl+C there copies its selected text.
        if (e.OriginalSource is TextBox) return;
        // Ctrl+C: Kopiere ausgewählte Zeilen
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Null arguments are passed because both copy handlers ignore sender and event args.
            CopySelected_Click(null, null);
            e.Handled = true;
        }
        // Ctrl+Shift+C: Kopiere alle sichtbaren Zeilen
        else if (e.Key == Key.C && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            CopyAll_Click(null, null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter caller
    /// </summary>
    private void CallerChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var m = DataContext as UiLogManager;
        if (sender is System.Windows.Controls.TextBox tb && m != null)
        {
            m.FilterCaller = tb.Text;
        }
    }

    /// <summary>
    /// Enter message
    /// </summary>
    private void MessageFilterChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var m = DataContext as UiLogManager;
        if (sender is System.Windows.Controls.TextBox tb && m != null)
        {
            m.FilterMessage = tb.Text;
        }
    }

    /// <summary>
    /// Assigned from XAML designer
    /// </summary>
    private void DataAssigned(object sender, DependencyPropertyChangedEventArgs e)
    {
        var m = DataContext as UiLogManager;
        // The previous manager is unsubscribed, so only the current context holds a handler.
        if (e.OldValue is UiLogManager old)
        {
            old.PropertyChanged -= MonitorLogManager;
        }
        if (m != null)
        {
            headerLevel.Header = m.LevelHeader;
            m.PropertyChanged += MonitorLogManager;
        }
    }

    /// <summary>
    /// On log manager property changed
    /// </summary>
    private void MonitorLogManager(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(UiLogManager.LevelHeader):
                headerLevel.Header = (DataContext as UiLogManager)?.LevelHeader;
                break;
        }
    }

    /// <summary>
    /// Unloaded!
    /// </summary>
    private void AfterUnload(object sender, RoutedEventArgs e)
    {
        var m = DataContext as UiLogManager;
        if (m != null)
        {
            m.PropertyChanged -= MonitorLogManager;
        }
    }

    /// <summary>
    /// Reset filters
    /// </summary>
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        var m = DataContext as UiLogManager;
        if (m != null)
        {
            m.FilterCaller = string.Empty;
            m.FilterMessage = string.Empty;
        }
    }

    /// <summary>
    /// Copy selected
    /// </summary>
    private void CopySelected_Click(object? sender, RoutedEventArgs? e)
    {
        var grid = FindName("logDataGrid") as System.Windows.Controls.DataGrid;
        if (grid != null && grid.SelectedItems.Count > 0)
        {
            var sb = new StringBuilder();
            // The cast assumes every selected row is a UiLogItem; any other item type throws here.
            foreach (UiLogItem item in grid.SelectedItems)
            {
                sb.AppendLine($"{item.TimeStamp} [{item.Level}] <{item.Caller}> {item.Message}");
            }
            // An empty selection leaves the clipboard unchanged rather than clearing it.
            Clipboard.SetText(sb.ToString());
        }
    }

    /// <summary>
    /// Copy all 
    /// </summary>
    private void CopyAll_Click(object? sender, RoutedEventArgs? e)
    {
        var m = DataContext as UiLogManager;
        if (m != null)
        {
            var sb = new StringBuilder();
            // This copies the entries the active filters show, through the view the grid uses.
            // Rows keep the same format as Copy selected.
            foreach (UiLogItem item in CollectionViewSource.GetDefaultView(m.Items))
            {
                sb.AppendLine($"{item.TimeStamp} [{item.Level}] <{item.Caller}> {item.Message}");
            }
            Clipboard.SetText(sb.ToString());
        }
    }

    /// <summary>
    /// Clear
    /// </summary>
    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("Are you sure you want to clear all log messages?", "Clear Log", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            var m = DataContext as UiLogManager;
            m?.Items.Clear();
        }
    }
}
