/*
 * Shows the locally cached packages of one category at a time, lets the user filter, download,
 * open and delete package versions, and creates or changes packages through the API client.
 * Choosing a category sets SelectedCategory. The setter rebuilds packagesAll from the local
 * manager's cached data, and ApplyFilter then copies the matching view models into the bound
 * Packages collection. Sync and download show the progress panel and store their token in
 * currentOperationCts, which the cancel button reads. Requests from package item controls arrive
 * as a bubbling routed event and are checked against the current user's role before the manager or
 * API is called.
 */
using IotPackage.Controls;
using IotPackage.Dialogs;
using IotPackage.Models;
using IotPackage.Models.Authorization;
using IotPackage.Models.LocalPackages;
using IotPackage.Services;
using IotPackages.Models;
using IotPackages.Services;
using IotPackagesCommon.Models;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IotPackages.Dialogs
{
    public partial class LocalPackagesWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the local cache (Local.Categories, Local.Packages, LastSyncTime) that the window
        /// reads, and performs sync, download, upload and delete against the server.
        /// </summary>
        private readonly LocalPackageManager localManager;
        private readonly IotPackagesApiClient apiClient;
        private readonly ILogger<LocalPackagesWindow> logger;
        private readonly IServiceProvider services;

        /// <summary>
        /// There is one slot for the running operation's token, so BtnCancelProgress_Click cancels
        /// whatever sync or download stored it last. Each operation disposes the token and sets it
        /// back to null in its finally block, so the slot is null while idle.
        /// </summary>
        private CancellationTokenSource? currentOperationCts;
        /// <summary>
        /// Drag state: dragStartPoint is taken at mouse-down relative to the window. draggedPackage
        /// is non-null only while DoDragDrop is running, which keeps a second drag from starting
        /// during one.
        /// </summary>
        private Point dragStartPoint;
        private LocalPackageViewModel? draggedPackage;
        private LocalPackageViewModel? selectedPackage;
        private ApiCategory? selectedCategory;

        /// <summary>
        /// The filtered list the view binds to. It holds the same view model instances as
        /// packagesAll and is rebuilt by ApplyFilter.
        /// </summary>
        public ObservableCollection<LocalPackageViewModel> Packages { get; } = [];

        public LocalPackagesWindow(
            LocalPackageManager localManager,
            IotPackagesApiClient apiClient,
            ILogger<LocalPackagesWindow> logger,
            IServiceProvider services)
        {
            this.localManager = localManager;
            this.apiClient = apiClient;
            this.logger = logger;
            this.services = services;

            // Named elements such as CategoryTreeControl exist only after InitializeComponent, so
            // the wiring below must come after it.
            InitializeComponent();

            CategoryTreeControl.ApiClient = apiClient;
            CategoryTreeControl.Logger = logger;
            CategoryTreeControl.OwnerWindow = this;
            CategoryTreeControl.StatusChanged += CategoryTreeControl_StatusChanged;
            CategoryTreeControl.SyncRequested += CategoryTreeControl_SyncRequested;
            // Registered on the window so that the routed event raised by any PackageItemControl
            // inside the list bubbles up to this one handler.
            AddHandler(PackageItemControl.PackageActionRequiredEvent, new PackageActionHandler(PacakgeActionRequired));

            // Bindings in the markup (Packages, Filter, SelectedPackage, UserInfo,
            // IsCategorySelected) resolve against the window itself.
            DataContext = this;
            // The initial category load and the possible sync are deferred until the window has
            // loaded.
            Loaded += LocalPackagesWindow_Loaded;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public LocalPackageViewModel? SelectedPackage
        {
            get => selectedPackage;
            set
            {
                // The equality check keeps a binding that writes back the same instance from
                // raising PropertyChanged again.
                if (selectedPackage != value)
                {
                    selectedPackage = value;
                    OnPropertyChanged(nameof(SelectedPackage));
                }
            }
        }

        public ApiCategory? SelectedCategory
        {
            get => selectedCategory;
            set
            {
                // A new category also raises IsCategorySelected, because that property is derived
                // from this one, and then rebuilds the package list. Assigning the category that
                // is already selected does nothing, so it does not reload.
                if (selectedCategory != value)
                {
                    selectedCategory = value;
                    OnPropertyChanged(nameof(SelectedCategory));
                    OnPropertyChanged(nameof(IsCategorySelected));
                    LookupCategoryPackages();
                }
            }
        }

        /// <summary>
        /// Reads through to the API client. Bindings only see a new user after
        /// OnPropertyChanged(nameof(UserInfo)) is raised, as the login loop does.
        /// </summary>
        public UserInfo UserInfo => apiClient.CurrentUser;

        /// <summary>
        /// Search text used by ApplyFilter. It starts empty, and an empty filter lets every package
        /// through IsMatch.
        /// </summary>
        private string searchFilter = string.Empty;

        public string Filter
        {
            get => searchFilter;
            set
            {
                if (searchFilter != value)
                {
                    // The field is set before ApplyFilter runs, because ApplyFilter reads
                    // searchFilter and not the value argument.
                    searchFilter = value;
                    ApplyFilter();
                    OnPropertyChanged(nameof(Filter));
                }
            }
        }

        /// <summary>
        /// Derived from SelectedCategory, so it has no backing field and is raised from that
        /// setter.
        /// </summary>
        public bool IsCategorySelected => SelectedCategory != null;

        private async void LocalPackagesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The tree is filled from the cached categories first, so it shows data even before a
            // sync or when a sync fails.
            CategoryTreeControl.LoadCategories(localManager.Local.Categories);

            // Auto-sync if no data
            if (localManager.Local.LastSyncTime == DateTime.MinValue
                || DateTime.UtcNow - localManager.Local.LastSyncTime > TimeSpan.FromHours(1))
            {
                // Sync runs when LastSyncTime is still DateTime.MinValue (never synced) or is more
                // than an hour old compared with DateTime.UtcNow. For example, a last sync 90
                // minutes ago gives 1.5 h > 1 h and syncs, while one 30 minutes ago does not.
                await SynchronizeAsync();
            }
        }


        /// <summary>
        /// Shows the tree control's status events in the window's shared status area.
        /// </summary>
        private void CategoryTreeControl_StatusChanged(object? sender, StatusEventArgs e)
        {
            SetStatusMessage(e.Title, e.Message);
        }

        /// <summary>
        /// The tree asks for a sync. SynchronizeAsync catches its own exceptions, so this async
        /// void handler does not let them escape.
        /// </summary>
        private async void CategoryTreeControl_SyncRequested(object? sender, EventArgs e)
        {
            await SynchronizeAsync();
        }

        /// <summary>
        /// Reads the selectedCategory field and takes the cached packages whose CategoryId equals
        /// its Id, sorted by Name. Every call creates fresh view models, so per-item state such as
        /// a chosen version or download progress is not carried over from the previous list.
        /// </summary>
        private void LookupCategoryPackages()
        {
            long? categoryId = selectedCategory?.Id;

            if (categoryId == null)
            {
                // With no category the list becomes empty, and ApplyFilter then clears Packages.
                packagesAll = [];
            }
            else
            {
                var packages = localManager.Local.Packages
                    .Where(p => p.CategoryId == categoryId)
                    .OrderBy(p => p.Name);

                // The collection expression materializes the query into a new list, so later
                // changes to Local.Packages do not show up until the next lookup.
                packagesAll = [.. packages.Select(p => new LocalPackageViewModel(p))];
            }

            // The current Filter text is re-applied to the new list, so switching category keeps
            // the search active.
            ApplyFilter();
        }

        /// <summary>
        /// The unfiltered packages of the current category. Packages is always built from this
        /// list.
        /// </summary>
        private List<LocalPackageViewModel> packagesAll = [];

        private void PackageList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the window (null argument), the same reference the
            // move handler uses for its distance check.
            dragStartPoint = e.GetPosition(null);
            draggedPackage = null;
        }

        private void PackageList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not ListView listView)
                return;

            // A drag starts only once per press, only while the left button is held, and only for
            // the item the list already has selected.
            if (draggedPackage == null
                && e.LeftButton == MouseButtonState.Pressed
                && listView.SelectedItem is LocalPackageViewModel package)
            {
                var position = e.GetPosition(null);
                // Either axis is enough to start the drag. For example, with a system threshold of
                // 4 px, a move of 3 px horizontally and 5 px vertically starts it through the
                // vertical check.
                if (Math.Abs(position.X - dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance
                    || Math.Abs(position.Y - dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    draggedPackage = package;
                    // DoDragDrop blocks until the drop finishes. The view model itself is the
                    // payload, and only a copy is offered.
                    DragDrop.DoDragDrop(listView, package, DragDropEffects.Copy);
                    // Cleared after the blocking call, so the next move with the button held can
                    // start a new drag.
                    draggedPackage = null;
                }
            }
        }

        /// <summary>
        /// Double-click and Enter (below) both act on the selected package through the same method.
        /// </summary>
        private async void PackageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await TryUseSelectedPackageAsync();
        }

        private async void PackageList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await TryUseSelectedPackageAsync();
            }
        }

        private async void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            await SynchronizeAsync();
        }

        private async Task SynchronizeAsync()
        {
            try
            {
                // Indeterminate, because sync reports no progress. The token is stored so the
                // cancel button can stop it.
                ShowProgress("Synchronizing with server...", false);
                currentOperationCts = new CancellationTokenSource();
                // A false result is a handled failure without an exception. It is reported below
                // without logging.
                bool success = await localManager.SynchronizeCategoriesAsync(currentOperationCts.Token);
                if (success)
                {
                    // The tree is reloaded from the refreshed cache first, and the package list
                    // after it, so both show the same data.
                    CategoryTreeControl.LoadCategories(localManager.Local.Categories);

                    LookupCategoryPackages();
                    SetStatusMessage("Success", "Synchronized with server successfully");
                }
                else
                {
                    // Cached data and the current list stay unchanged on failure.
                    SetStatusMessage("Error", "Failed to synchronize with server. Check connection and try again.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Synchronization failed");
                SetStatusMessage("Error", $"Synchronization failed: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including after an exception, so the progress panel never
                // stays visible and the token slot returns to null.
                HideProgress();
                currentOperationCts?.Dispose();
                currentOperationCts = null;
            }
        }

        private async void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // Needs both a package and one of its versions, because the download is per version.
            if (SelectedPackage == null || SelectedPackage.SelectedVersion == null)
            {
                SetStatusMessage("Hint", "Select an package to download");
                return;
            }

            try
            {
                var version = SelectedPackage.SelectedVersion;
                // A determinate bar, because progress values are reported for this download.
                ShowProgress($"Downloading {SelectedPackage.Name} v{version.VersionNumber}...", true);
                currentOperationCts = new CancellationTokenSource();

                // Progress pro konkrétní verzi
                var progress = new Progress<double>(value =>
                {
                    // Dispatcher.Invoke runs the update on the UI thread whichever thread raises
                    // the report. The value is written both to the shared bar and to the version's
                    // own progress.
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.IsIndeterminate = false;
                        ProgressBar.Value = value;
                        version.DownloadProgress = value;
                    });
                });

                // The ids are read from the view model, so the download targets exactly the
                // version shown as selected.
                bool success = await localManager.DownloadPackageVersionAsync(
                    SelectedPackage.Id,
                    version.Version.Id,
                    progress,
                    currentOperationCts.Token);

                if (success)
                {
                    // The view model is updated in place from the manager's record after success.
                    // If GetPackageVersion finds nothing, LocalFilePath stays null, and
                    // TryUseSelectedPackageAsync will then report the version as not available.
                    version.IsLocallyAvailable = true;
                    version.LocalFilePath = localManager.GetPackageVersion(SelectedPackage.Id, version.Version.Id)?.LocalFileName;
                    // Resets the per-version progress once the download is done.
                    version.DownloadProgress = 0;

                    SetStatusMessage("Success", "Downloaded " + SelectedPackage.Name + " v" + version.VersionNumber);
                }
                else
                {
                    SetStatusMessage("Error", "Download failed. Check logs for details.");
                }
            }
            catch (OperationCanceledException)
            {
                // Raised through the token when the cancel button is pressed during the download.
                SetStatusMessage("Cancelled", "Download cancelled by user");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Download failed");
                SetStatusMessage("Error", $"Download failed: {ex.Message}");
            }
            finally
            {
                HideProgress();
                currentOperationCts?.Dispose();
                currentOperationCts = null;
            }
        }

        private async Task TryUseSelectedPackageAsync()
        {
            // Nothing happens without a selected package and version, and no message is shown.
            if (SelectedPackage == null || SelectedPackage.SelectedVersion == null)
                return;

            var version = SelectedPackage.SelectedVersion;

            // A version counts as usable only when it is flagged local and also has a non-empty
            // path. Either one missing stops here with a warning.
            if (!version.IsLocallyAvailable || string.IsNullOrEmpty(version.LocalFilePath))
            {
                SetStatusMessage("Warning", "Package version is not available locally");
                return;
            }

            try
            {
                // Chooses the handler by package type. Files and MultiFile share one handler, and
                // any other type falls to the default message.
                switch (SelectedPackage.PackageType)
                {
                    case PackageType.Firmware:
                        // Not awaited, because this method is synchronous and blocks on the modal
                        // upload window.
                        UseFirmwareAsync(SelectedPackage, version);
                        break;
                    case PackageType.Files:
                    case PackageType.MultiFile:
                        await ExtractFilesAsync(SelectedPackage, version);
                        break;
                    case PackageType.Application:
                        await ExtractApplicationAsync(SelectedPackage, version);
                        break;
                    case PackageType.Installer:
                        await RunInstallerAsync(SelectedPackage, version);
                        break;
                    default:
                        SetStatusMessage("Not Supported",
                            $"Package type {SelectedPackage.PackageType} is not yet supported");
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to use package");
                SetStatusMessage("Error", $"Failed to use package: {ex.Message}");
            }
        }

        private void UseFirmwareAsync(LocalPackageViewModel package, LocalPackageVersionViewModel version)
        {
            // The firmware definition is built from the downloaded file's path. The upload window
            // gets its own typed logger from the service provider, and this local variable shadows
            // the window's logger field.
            FirmwareDefinition firmwareDefinition = new(version.LocalFilePath);
            var logger = services.GetRequiredService<ILogger<FirmwareUploadWindow>>();
            var win = new FirmwareUploadWindow(logger, services, firmwareDefinition);
            win.Owner = this;
            // Modal: the status message below is set only after the upload window closes, whatever
            // its result.
            win.ShowDialog();

            SetStatusMessage("Firmware",
                $"Firmware flashing functionality will be implemented.\n\n" +
                $"Package: {package.Name} v{version.VersionNumber}\n" +
                $"File: {version.LocalFilePath}");
        }

        /// <summary>
        /// UseShellExecute = true lets the operating system open the path by its file association.
        /// The call returns once the process is started and does not wait for it.
        /// </summary>
        private async Task ExtractFilesAsync(LocalPackageViewModel package, LocalPackageVersionViewModel version)
        {
            try
            {
                // Open file in default application
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = version.LocalFilePath,
                    UseShellExecute = true
                });

                SetStatusMessage("Success", $"Opened {System.IO.Path.GetFileName(version.LocalFilePath)} in default application.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to open file in default application");
                SetStatusMessage("Error", $"Failed to open file: {ex.Message}");
            }
        }

        private async Task ExtractApplicationAsync(LocalPackageViewModel package, LocalPackageVersionViewModel version)
        {
            try
            {
                // Same shell launch as for file packages: the path is handed to the operating
                // system's association for that file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = version.LocalFilePath,
                    UseShellExecute = true
                });

                SetStatusMessage("Success", $"Opened {System.IO.Path.GetFileName(version.LocalFilePath)} in default application.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to open file in default application");
                SetStatusMessage("Error", $"Failed to open file: {ex.Message}");
            }
        }

        private async Task RunInstallerAsync(LocalPackageViewModel package, LocalPackageVersionViewModel version)
        {
            try
            {
                // Same shell launch. Whatever the association starts runs on its own, and this
                // method does not wait for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = version.LocalFilePath,
                    UseShellExecute = true
                });

                SetStatusMessage("Success", $"Opened {System.IO.Path.GetFileName(version.LocalFilePath)} in default application.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to open file in default application");
                SetStatusMessage("Error", $"Failed to open file: {ex.Message}");
            }

        }

        /// <summary>
        /// Clears and refills instead of diffing, which keeps the Name order of packagesAll. The
        /// bound view sees a reset followed by one add per match.
        /// </summary>
        private void ApplyFilter()
        {
            Packages.Clear();

            foreach (var app in packagesAll)
            {
                if (IsMatch(app, searchFilter))
                {
                    Packages.Add(app);
                }
            }
        }

        private void ShowProgress(string message, bool deterministic)
        {
            // Guards calls made before the named elements exist.
            if (ProgressBar == null || ProgressPanel == null)
                return;

            // Goes through the Dispatcher so it can be called from any thread. deterministic =
            // false shows an indeterminate bar, and the value starts at 0 either way.
            Dispatcher.Invoke(() =>
            {
                TxtProgressStatus.Text = message;
                ProgressBar.IsIndeterminate = !deterministic;
                ProgressBar.Value = 0;
                ProgressPanel.Visibility = Visibility.Visible;
            });
        }

        private void HideProgress()
        {
            if (ProgressBar == null || ProgressPanel == null)
                return;

            // Only collapses the panel. The message and value stay until the next ShowProgress
            // overwrites them.
            Dispatcher.Invoke(() =>
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
            });
        }

        private void SetStatusMessage(string title, string msg)
        {
            // Title and message are joined with a colon, for example "Error: Download failed.
            // Check logs for details.".
            StatusControl.ShowStatus($"{title}: {msg}");
        }

        private void BtnCancelProgress_Click(object sender, RoutedEventArgs e)
        {
            // Cancels only the operation that currently owns the slot. When idle the field is null
            // and this does nothing.
            currentOperationCts?.Cancel();
        }

        private async void BtnAddCategory_Click(object sender, RoutedEventArgs e)
        {
            // Modal input dialog. A root category has no parent, and the name is the only value
            // asked for.
            InputDialog dlg = new("Enter root category name:")
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                // The name is trimmed, so "  Sensors " becomes "Sensors". Whitespace-only input
                // ends up empty and returns without a request.
                string? categoryName = dlg.Value?.Trim();
                if (string.IsNullOrEmpty(categoryName))
                    return;

                try
                {
                    ShowProgress("Adding category...", false);

                    var request = new ApiCreateCategory
                    {
                        Name = categoryName,
                        Description = null,
                        ParentCategoryId = null // Root category
                    };

                    // A null result is treated as failure. Any other result triggers a full sync,
                    // so the tree shows the new category from the server's data.
                    var result = await apiClient.AddCategoryAsync(request);

                    if (result != null)
                    {
                        // SynchronizeAsync shows its own progress text and hides the panel in its
                        // finally block. Its success message is then replaced by the one below.
                        await SynchronizeAsync();
                        SetStatusMessage("Success", $"Root category '{categoryName}' added successfully");
                    }
                    else
                    {
                        SetStatusMessage("Error", "Failed to add root category");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to add root category");
                    SetStatusMessage("Error", $"Failed to add root category: {ex.Message}");
                }
                finally
                {
                    // HideProgress was already called by SynchronizeAsync on the success path. A
                    // second call only sets the panel to Collapsed again.
                    HideProgress();
                }
            }
        }

        private async void NewFirmwarePackage_Click(object sender, RoutedEventArgs e)
        {
            // Get selected category from tree
            var selectedCategory = CategoryTreeControl.SelectedCategory;
            // Reads the tree's selection directly, not the window's SelectedCategory property. The
            // local variable shadows the field of the same name.
            if (selectedCategory == null)
            {
                await this.ShowMessageAsync("No Category Selected",
                        "Please select a category first before creating a new firmware package.");
                return;
            }

            try
            {
                var firmwareDefinition = new FirmwareDefinition();

                // The dialog fills in the same FirmwareDefinition instance, and the code reads its
                // Definition and PackageFilename after a true result.
                var createDialog = new CreateFirmwarePackage(firmwareDefinition);
                createDialog.Owner = this;

                if (createDialog.ShowDialog() == true)
                {
                    // Show progress
                    ShowProgress($"Uploading firmware package '{firmwareDefinition.Definition.Title}'...", false);

                    // Upload to server
                    bool success = await localManager.UploadPackageVersionAsync(firmwareDefinition.PackageFilename, new ApiUploadInfo
                    {
                        Title=firmwareDefinition.Definition.Title,
                        Version = firmwareDefinition.Definition.Version,
                        Description= firmwareDefinition.Definition.Description,
                        CategoryId = selectedCategory.Id,
                        PackageType = PackageType.Firmware
                    });

                    // There is no finally block here, so the panel is hidden explicitly on the
                    // normal path and again in the catch.
                    HideProgress();

                    if (success)
                    {
                        // Refresh the category view
                        LookupCategoryPackages();

                        SetStatusMessage("Success", $"Firmware package '{firmwareDefinition.Definition.Title} v{firmwareDefinition.Definition.Version}' created and uploaded successfully!");
                    }
                    else
                    {
                        // A handled failure gets both a message box and a status line.
                        await this.ShowMessageAsync("Upload Failed",
                            "Failed to upload firmware package to server. Check logs for details.");
                        SetStatusMessage("Error", $"Failed upload firmware");
                    }
                }
            }
            catch (Exception ex)
            {
                // Also hides the panel when the exception came from the dialog before progress was
                // shown, which has no effect in that case.
                HideProgress();
                logger.LogError(ex, "Failed to create firmware package");
                await this.ShowMessageAsync("Error",
                    $"Failed to create firmware package: {ex.Message}");
            }
        }

        private async void NewApplicationPackage_Click(object sender, RoutedEventArgs e)
        {
            // Uses the window's SelectedCategory, which the tree's selection handler sets.
            long? category = SelectedCategory?.Id;
            if (category == null)
            {
                await this.ShowMessageAsync("No Category Selected",
                        "Please select a category first before creating a new application package.");
                return;
            }

            // The editor gets the services, the type and the category id, and does the creation
            // and upload itself. The window only refreshes and reports when it returns true.
            var dlg = new GenericPackageEditor(services, PackageType.Application, category.Value);
            dlg.Owner = this;

            if (dlg.ShowDialog() != true)
                return;

            LookupCategoryPackages();
            SetStatusMessage("Success", $"New application package created and uploaded successfully!");
        }

        private async void NewFilesPackage_Click(object sender, RoutedEventArgs e)
        {
            long? category = SelectedCategory?.Id;
            if (category == null)
            {
                await this.ShowMessageAsync("No Category Selected",
                        "Please select a category first before creating a new files package.");
                return;
            }

            // Same flow as the application package, with PackageType.Files.
            var dlg = new GenericPackageEditor(services, PackageType.Files, category.Value);
            dlg.Owner = this;

            if (dlg.ShowDialog() != true)
                return;

            LookupCategoryPackages();
            SetStatusMessage("Success",
                $"New files package created and uploaded successfully!");
        }

        private async void NewInstallerPackage_Click(object sender, RoutedEventArgs e)
        {
            SetStatusMessage("Not Implemented",
                "New Installer Package functionality is not implemented yet.\n\n" +
                "This feature will allow creating installer packages for software distribution.");
        }

        private void BtnNewPackage_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu on a normal click. PlacementTarget anchors the menu
            // to the button.
            if (BtnNewPackage.ContextMenu != null)
            {
                BtnNewPackage.ContextMenu.PlacementTarget = BtnNewPackage;
                BtnNewPackage.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Async void and called without await from the action handler, so its result is reported
        /// only through the status line. The server is changed first, and the local cache only
        /// after the server reports success.
        /// </summary>
        private async void SelectedPackageTypeChanged(LocalPackageViewModel package, PackageType newType)
        {
            ApiChangePackageType request = new()
            {
                PackageId = package.Id,
                NewPackageType = newType
            };

            bool success = await apiClient.ChangePackageTypeAsync(request);

            if (!success)
            {
                SetStatusMessage("Error", "Failed to update package type on server");
            }
            else
            {
                // Looks up the cached package by Id. If none is found only the server changes, and
                // nothing is saved.
                var localPackage = localManager.Local.Packages.FirstOrDefault(p => p.Id == package.Id);
                if (localPackage != null)
                {
                    localPackage.PackageType = newType;
                    // Saves the local cache to disk so the new type is still there after the next
                    // start.
                    localManager.SaveLocalData();
                }

                // The filter is re-applied because IsMatch also matches on the package type's
                // display text.
                ApplyFilter();
                SetStatusMessage("Success", $"Package type changed to {newType}");
            }
        }

        private static bool IsMatch(LocalPackageViewModel package, string filter)
        {
            // An empty or whitespace-only filter matches everything.
            if (string.IsNullOrWhiteSpace(filter))
                return true;

            // Case-insensitive substring checks on the name, the type display and the selected
            // version's description, in that order. For example, "gate" matches a package named
            // "Gateway Firmware".
            if (package.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;

            if (package.PackageTypeDisplay.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;

            // Only the currently selected version's description is searched, not those of other
            // versions.
            if (package.SelectedVersion != null &&
                !string.IsNullOrEmpty(package.SelectedVersion.Description) &&
                package.SelectedVersion.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Handles requests from item controls. Each action first checks the user's role (admin for
        /// upload, remote delete and type change; any logged-in user for local delete and download)
        /// and returns with an error message if the check fails.
        /// </summary>
        private async void PacakgeActionRequired(LocalPackageViewModel packageViewModel, PackageControlActionType actionType, object? param)
        {
            switch (actionType)
            {
                case PackageControlActionType.UploadToServer:
                    if (!UserInfo.IsAdmin)
                    {
                        SetStatusMessage("Error", "Only administrators can upload packages to the server");
                        return;
                    }
                    break;
                case PackageControlActionType.DeletePackageLocal:
                    if (!UserInfo.IsUser)
                    {
                        SetStatusMessage("Error", "Only logged in users can delete local packages");
                        return;
                    }
                    // Deletes only the selected version's local file. The view model is then
                    // updated in place, without rebuilding the list.
                    if (packageViewModel.SelectedVersion!=null)
                    {
                        if (localManager.DeleteLocalPackageVersion(packageViewModel.Id, packageViewModel.SelectedVersion.Version.Id))
                        {
                            packageViewModel.SelectedVersion.IsLocallyAvailable = false;
                            packageViewModel.SelectedVersion.LocalFilePath = null;
                            SetStatusMessage("Success", $"Local package version deleted");
                        }
                        else
                        {
                            SetStatusMessage("Error", "Failed to delete local package version");
                        }
                    }
                    else
                    {
                        SetStatusMessage("Warning", "No package version selected to delete");
                    }
                    
                    break;
                case PackageControlActionType.DeletePackageRemote:
                    if (!UserInfo.IsAdmin)
                    {
                        SetStatusMessage("Error", "Only administrators can delete remote packages");
                        return;
                    }
                    if (packageViewModel.SelectedVersion != null)
                    {
                        // The remote delete is awaited. The list is rebuilt only when the tree has
                        // a category selected.
                        bool success = await localManager.DeleteRemotePackageVersion(packageViewModel.Id, packageViewModel.SelectedVersion.Version.Id);
                        if (success)
                        {
                            long? categoryId = CategoryTreeControl.SelectedCategory?.Id;
                            if (categoryId.HasValue)
                            {
                                LookupCategoryPackages();
                            }
                            SetStatusMessage("Success", $"Local package version deleted");
                        }
                        else
                        {
                            SetStatusMessage("Error", "Failed to delete local package version");
                        }
                    }
                    else
                    {
                        SetStatusMessage("Warning", "No package version selected to delete");
                    }
                    break;
                case PackageControlActionType.ChangePackageType:
                    if (!UserInfo.IsAdmin)
                    {
                        SetStatusMessage("Error", "Only administrators can change package types");
                        return;
                    }
                    if (param is PackageType newType)
                    {
                        // Fire-and-forget: the type change finishes later and reports its own
                        // status.
                        SelectedPackageTypeChanged(packageViewModel, newType);
                    }
                    break;
                // Same download flow as BtnDownload_Click, but for the item control's view model
                // rather than SelectedPackage.
                case PackageControlActionType.Download:
                    if (!UserInfo.IsUser)
                    {
                        SetStatusMessage("Error", "Only logged in users can download packages");
                        return;
                    }
                    if (packageViewModel.SelectedVersion == null)
                    {
                        SetStatusMessage("Warning", "No package version selected to download");
                        return;
                    }
                    try
                    {
                        var version = packageViewModel.SelectedVersion;
                        ShowProgress($"Downloading {packageViewModel.Name} v{version.VersionNumber}...", true);
                        // Stored in the shared slot, so the cancel button also stops downloads
                        // started from an item control.
                        currentOperationCts = new CancellationTokenSource();

                        // Progress pro konkrétní verzi
                        var progress = new Progress<double>(value =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                ProgressBar.IsIndeterminate = false;
                                ProgressBar.Value = value;
                                version.DownloadProgress = value;
                            });
                        });

                        bool success = await localManager.DownloadPackageVersionAsync(
                            packageViewModel.Id,
                            packageViewModel.SelectedVersion.Version.Id,
                            progress,
                            currentOperationCts.Token);

                        if (success)
                        {
                            version.IsLocallyAvailable = true;
                            version.LocalFilePath = localManager.GetPackageVersion(packageViewModel.Id, version.Version.Id)?.LocalFileName;
                            version.DownloadProgress = 0;

                            SetStatusMessage("Success", "Downloaded " + packageViewModel.Name + " v" + version.VersionNumber);
                        }
                        else
                        {
                            SetStatusMessage("Error", "Download failed. Check logs for details.");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        SetStatusMessage("Cancelled", "Download cancelled by user");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Download failed");
                        SetStatusMessage("Error", $"Download failed: {ex.Message}");
                    }
                    finally
                    {
                        HideProgress();
                        currentOperationCts?.Dispose();
                        currentOperationCts = null;
                    }
                    break;

                default:
                    break;
            }
        }

        private void CategoryTreeControl_CategorySelected(object? sender, CategorySelectedEventArgs e)
        {
            try
            {
                // The setter rebuilds the package list synchronously, so a failure during the
                // lookup is caught here.
                SelectedCategory = e.Category;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load packages for selected category");
                SetStatusMessage("Error", $"Failed to load packages: {ex.Message}");
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the caller's name. A null name becomes an empty string,
            // which WPF bindings treat as all properties changed.
            string pn = propertyName ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pn));
        }

        private async void UserButtonClicked(object sender, RoutedEventArgs e)
        {
            // Shows the login dialog again after each failed attempt, until the user cancels or
            // the login succeeds.
            while (true)
            {
                var dialog = new UserLoginDialog { Owner = this };
                bool? result = dialog.ShowDialog();

                if (result != true)
                {
                    // User cancelled
                    break;
                }

                // Try to login
                bool success = await apiClient.Login(dialog.Username, dialog.Password);
                if (success)
                {
                    // Raised so that bindings read apiClient.CurrentUser again after the login.
                    OnPropertyChanged(nameof(UserInfo));
                    break; // Login successful, exit loop
                }

                // Login failed, show error and retry
                await this.ShowMessageAsync("Login Failed",
                    "Invalid username or password. Please try again.");
            }
        }

        private void PackageItemContextOpening(object sender, ContextMenuEventArgs e)
        {
            var pckg = sender as PackageItemControl;
            if (pckg != null)
            {
                // The account type is handed to the item each time its context menu is about to
                // open, so it is read at that moment rather than when the item was created.
                pckg.AssignUserType(UserInfo.AccountType);
            }
        }
    }
}
