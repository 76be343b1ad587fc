/*
 * Bindable state of one firmware upload behind IUiUploadProgress: overall and stage percentages,
 * status text, title, version, the image items and the log lines, plus the logger it was built
 * with. Every setter raises PropertyChanged even when the value is unchanged. Replacing
 * UploadItems or LogMessages notifies about the new collection, while adding to either is reported
 * by the ObservableCollection itself.
 */
using IotPackages.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace IotPackages.Models
{
    /// <summary>
    /// Progress, items and log of one firmware upload.
    /// </summary>
    public class UiUploadProgress : BaseNotifyModel, IUiUploadProgress
    {
        private float progressPercentage;
        private float stagePercentage;
        private bool resetWhenFlushing = true;
        private string statusMessage = string.Empty;
        private string title = string.Empty;
        private string version = string.Empty;
        /// <summary>
        /// Both collections start empty rather than null, so bindings and callers can add to them
        /// at once.
        /// </summary>
        private ObservableCollection<UiUploadItem> uploadItems = [];
        private ObservableCollection<UiLogEntry> logMessages = [];

        public UiUploadProgress(ILogger<UiUploadProgress> logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; }

        /// <summary>
        /// Values are stored as given with no range check, whatever scale the caller uses.
        /// </summary>
        public float ProgressPercentage { get => progressPercentage; set { progressPercentage = value; OnPropertyChanged(); } }

        /// <summary>
        /// On by default, so esptool resets the board into its boot loader before reading it.
        /// </summary>
        public bool ResetWhenFlushing { get => resetWhenFlushing; set { resetWhenFlushing = value; OnPropertyChanged(); } }

        public float StagePercentage { get => stagePercentage; set { stagePercentage = value; OnPropertyChanged(); } }
        public string StatusMessage { get => statusMessage; set { statusMessage = value; OnPropertyChanged(); } }
        public string Title { get => title; set { title = value; OnPropertyChanged(); } }
        public string Version { get => version; set { version = value; OnPropertyChanged(); } }
        public ObservableCollection<UiUploadItem> UploadItems { get => uploadItems; set { uploadItems = value; OnPropertyChanged(); } }
        public ObservableCollection<UiLogEntry> LogMessages { get => logMessages; set { logMessages = value; OnPropertyChanged(); } }
    }
}
