/*
 * Shows a WPF window that uploads one firmware package to a device over a serial port. The
 * constructor extracts the firmware definition, builds a PackageUploader around it, fills the port
 * and baud pickers, and binds the window to itself. It also starts a background check for the
 * external upload tools, which can offer to install them. Log entries added to the uploader's
 * progress collection are drawn as coloured lines in rtbLog on the UI thread. Upload_Click reads
 * the chosen port and baud and runs the upload with the buttons disabled. RefreshPorts_Click
 * rescans the ports and keeps the previous choice when that port is still present.
 */
using Iot.Common.Models.Serial;
using Iot.Common.Services;
using IotPackages.Interfaces;
using IotPackages.Models;
using IotPackages.Services;
using MahApps.Metro.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Selvaria.Idm.Shared;

namespace IotPackages.Dialogs
{
    /// <summary>
    /// Interaktionslogik für FirmwareUploadWindow.xaml
    /// </summary>
    public partial class FirmwareUploadWindow : MetroWindow
    {
        /// <summary>
        /// Created once per window and reused by every click of Upload, so repeated uploads share
        /// one uploader and one progress log.
        /// </summary>
        private readonly PackageUploader uploader;
        private readonly IServiceProvider services;
        private readonly ILogger logger;

        /// <summary>
        /// Order matters here: InitializeComponent must run before the combo boxes are touched, and
        /// UploadProgress is assigned before DataContext so bindings see it when they are first
        /// evaluated.
        /// </summary>
        public FirmwareUploadWindow(ILogger logger, IServiceProvider services, FirmwareDefinition def)
        {
            this.logger = logger;
            this.services = services;
            InitializeComponent();
            // The package is extracted before the uploader is built, so the uploader receives a
            // definition whose files are already unpacked.
            def.ExtractToTempFolder();
            uploader = new PackageUploader(
                services.GetRequiredService<ILogger<PackageUploader>>(),
                services,
                def);
            UploadProgress = uploader.UploadProgress;

            // Populate UI
            comboPorts.ItemsSource = SerialPortScanner.ListSerialPorts();
            comboBaud.ItemsSource = SerialPortScanner.Bounds;
            // Selection is by string equality, so it only takes effect if Bounds contains that
            // exact string; otherwise SelectedBaud still falls back to 115200.
            comboBaud.SelectedItem = "115200";

            // Called with no argument, so it skips matching a previous choice and goes straight to
            // the description search.
            SelectDefaultSupportedPort();

            DataContext = this;

            // The handler can be raised from a thread-pool thread, such as during the background
            // tool check, which is why AppendLog marshals to the dispatcher.
            UploadProgress.LogMessages.CollectionChanged += LogMessages_CollectionChanged;

            // The tool check runs off the UI thread so the window can open while it is in
            // progress. Only the message box is marshalled back to the dispatcher. A failure of the
            // check or the installation is logged.
            Task.Run(async () =>
            {
                var valid = await ExternalToolsManagment.CheckTools(UploadProgress);
                if (!valid)
                {
                    logger.LogWarning("Upload environment is not ready.");
                    // Written inside Dispatcher.Invoke, which is synchronous, so the user's answer
                    // is set before the if below reads it.
                    bool install = false;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (MessageBox.Show(this, "The upload environment is not ready. Please ensure that all required tools are installed." +
                            Environment.NewLine +
                            "Try to install required applications and modules?",
                            "Upload Firmware",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Error) == MessageBoxResult.Yes)
                        {
                            install = true;
                        }
                    });
                    if (install)
                    {
                        var installSuccess = await ExternalToolsManagment.TryInstallTools(UploadProgress);
                        if (!installSuccess)
                        {
                            logger.LogError("Automatic installation of required tools failed. Please install them manually.");
                        }
                        else
                        {
                            logger.LogInformation("Required tools installed successfully.");
                        }
                    }
                }
            }).ContinueWith(t => logger.LogError(t.Exception, "Checking or installing the upload tools failed"), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// An empty string means no port is selected; Upload_Click refuses to start in that case.
        /// </summary>
        public string SelectedPort
        {
            get
            {
                if (comboPorts.SelectedItem is SerialPortInfo info)
                    return info.Port;
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses the selected text, for example "9600" gives 9600; no selection or a non-numeric
        /// item gives 115200.
        /// </summary>
        public int SelectedBaud
        {
            get
            {
                if (comboBaud.SelectedItem is string b && int.TryParse(b, out var v)) return v;
                return 115200;
            }
        }

        public IUiUploadProgress UploadProgress { get; private set; }

        /// <summary>
        /// Remove and Reset actions carry no NewItems and return early, so entries already shown in
        /// rtbLog are never cleared here.
        /// </summary>
        private void LogMessages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null) return;

            // An Add at index 0 is drawn at the top. The first Add into an empty collection also
            // has index 0, which gives the same result on an empty document.
            var isReset = e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0;

            // Items that are not UiLogEntry are dropped silently.
            var newMessages = e.NewItems.Cast<object>()
                .Where(o => o is UiLogEntry)
                .Cast<UiLogEntry>()
                .ToList();

            if (newMessages.Count == 0) return;

            if (isReset)
            {
                // Walking backwards keeps order: for new items [A, B], B is inserted at the top,
                // then A above it, giving A, B.
                for (int i = newMessages.Count - 1; i >= 0; i--)
                {
                    AppendLog(newMessages[i], insertAtTop: true);
                }
            }
            else
            {
                foreach (var entry in newMessages)
                {
                    AppendLog(entry);
                }
            }
        }

        private void AppendLog(UiLogEntry entry, bool insertAtTop = false)
        {
            // Invoke blocks the raising thread until the paragraph is in the document, so lines
            // appear in the order they were raised.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var paragraph = new System.Windows.Documents.Paragraph();
                paragraph.Margin = new System.Windows.Thickness(0);

                // White is also the colour for any level not matched below.
                var brush = System.Windows.Media.Brushes.White;
                switch (entry.Level)
                {
                    case UiLogEntry.LogLevel.Info:
                        brush = System.Windows.Media.Brushes.White;
                        break;
                    case UiLogEntry.LogLevel.Warning:
                        brush = System.Windows.Media.Brushes.Magenta;
                        break;
                    case UiLogEntry.LogLevel.Error:
                        brush = System.Windows.Media.Brushes.Red;
                        break;
                }

                // The timestamp is grey in 24-hour form, followed by a space, then the message in
                // the level colour.
                var run = new System.Windows.Documents.Run(entry.Timestamp.ToString("HH:mm:ss") + " ")
                {
                    Foreground = System.Windows.Media.Brushes.Gray
                };
                var message = new System.Windows.Documents.Run(entry.Message)
                {
                    Foreground = brush
                };

                paragraph.Inlines.Add(run);
                paragraph.Inlines.Add(message);

                var blocks = rtbLog.Document.Blocks;
                if (insertAtTop)
                {
                    if (blocks.FirstBlock != null)
                    {
                        blocks.InsertBefore(blocks.FirstBlock, paragraph);
                    }
                    else
                    {
                        blocks.Add(paragraph);
                    }

                    // Top inserts scroll to the start and appends scroll to the end, so the newest
                    // line stays visible.
                    rtbLog.ScrollToHome();
                }
                else
                {
                    blocks.Add(paragraph);

                    // Scroll to end
                    rtbLog.ScrollToEnd();
                }
            });
        }

        // Event Handlers
        private void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            // Captured before the new list replaces the items, because the fresh objects never
            // match the old selection; the port is then matched again by its name.
            var prevSelected = comboPorts.SelectedItem as SerialPortInfo;
            comboPorts.ItemsSource = SerialPortScanner.ListSerialPorts();
            SelectDefaultSupportedPort(prevSelected);
        }

        /// <summary>
        /// Async void event handler. Every exception from the upload is caught here, so none
        /// escapes to the dispatcher.
        /// </summary>
        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            var port = SelectedPort;
            var baud = SelectedBaud;

            if (string.IsNullOrEmpty(port))
            {
                MessageBox.Show(this, "Select a COM port first.", "Upload", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both buttons stay disabled until finally runs, so a second upload cannot start and
            // the window cannot be closed by this button during a transfer.
            btnUpload.IsEnabled = false;
            btnClose.IsEnabled = false;
            
            // The elapsed time is logged in finally whether the upload succeeded, returned false
            // or threw.
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                logger.LogDebug("Starting upload to port {0} at {1} baud.", port, baud);
                // A false result and an exception are reported separately: the first as a warning,
                // the second with the exception message.
                var success = await uploader.Upload(port, baud);
                if (success)
                {
                    MessageBox.Show(this, "Upload completed.", "Upload", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(this, "Upload failed.", "Upload", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Upload failed with exception.");
                MessageBox.Show(this, "Upload failed: " + ex.Message, "Upload", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                timer.Stop();
                logger.LogDebug("Upload process took {0} seconds.", timer.Elapsed.TotalSeconds);
                btnUpload.IsEnabled = true;
                btnClose.IsEnabled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// With a previous port given, the same port name wins. Otherwise the first port whose
        /// description matches a supported adapter name is chosen.
        /// </summary>
        private void SelectDefaultSupportedPort(SerialPortInfo? current = null)
        {
            if (current != null) {
                // Itterate to find the same port
                var sameInfo = comboPorts.Items.Cast<SerialPortInfo>().FirstOrDefault(p => p.Port == current.Port);
                if (sameInfo != null)
                {
                    comboPorts.SelectedItem = sameInfo;
                    return;
                }
            }
            // Try to find a supported port
            string[] supportedSerialPorts = new string[] { "UART Bridge", "USB-SERIAL" };
            current = comboPorts.Items.Cast<SerialPortInfo>().FirstOrDefault(p => supportedSerialPorts.Any(s => p.Description.Contains(s)));
            // With no match the selection is left as it is, which after a refresh is usually none,
            // so Upload asks for a port.
            if (current != null)
            {
                comboPorts.SelectedItem = current;
            }
        }
    }
}
