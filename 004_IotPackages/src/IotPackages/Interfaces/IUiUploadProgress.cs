/*
 * Holds the state shown for an upload: overall and stage percentages, status text, title and
 * version, upload items and log entries. It raises property-change notifications so bound views
 * can refresh, and it exposes a read-only logger.
 */
using IotPackages.Models;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace IotPackages.Interfaces;
public interface IUiUploadProgress : INotifyPropertyChanged
{
    float ProgressPercentage { get; set; }
    bool ResetWhenFlushing { get; set; }
    float StagePercentage { get; set; }
    string StatusMessage { get; set; }
    string Title { get; set; }
    string Version { get; set; }
    ObservableCollection<UiUploadItem> UploadItems { get; set; }
    ObservableCollection<UiLogEntry> LogMessages { get; set; }
    ILogger Logger { get; }
}
