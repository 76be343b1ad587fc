/*
 * Wraps one package version record for a WPF view, exposing its fields alongside
 * local-availability state, a local file path and download progress, and raises PropertyChanged
 * when those change. The constructor takes the starting path from the version's local file name.
 * The version counts as locally available only if that path is non-empty and the file exists.
 * Setting IsLocallyAvailable also notifies StatusIcon and StatusColor, since both are computed
 * from it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using IotPackagesCommon;
using IotPackagesCommon.Models;

namespace IotPackage.Models.LocalPackages;

public class LocalPackageVersionViewModel : INotifyPropertyChanged
{
    private readonly ApiPackageVersion version;
    private readonly long packageId;
    private bool isLocallyAvailable;
    private string? localFilePath;
    private double downloadProgress;

    public LocalPackageVersionViewModel(ApiPackageVersion version, long packageId)
    {
        this.version = version;
        this.packageId = packageId;
        
        this.localFilePath = version.LocalFileName;
        // Disk is checked only here; a file added or deleted later shows only when a caller sets
        // IsLocallyAvailable.
        this.isLocallyAvailable = !string.IsNullOrEmpty(localFilePath) && File.Exists(localFilePath);
    }

    // Version Properties
    public long PackageId => packageId;
    public ApiPackageVersion Version => version;

    public string VersionNumber => version.VersionNumber;
    public string Description => version.Description ?? string.Empty;
    public DateTime ReleaseDate => version.ReleaseDate;

    public string ReleaseDateDisplay => version.ReleaseDate.ToString("yyyy-MM-dd");

    public bool IsLocallyAvailable
    {
        get => isLocallyAvailable;
        set
        {
            // Equal values return without notifying, so bindings are not refreshed for no change.
            if (isLocallyAvailable != value)
            {
                isLocallyAvailable = value;
                OnPropertyChanged(nameof(IsLocallyAvailable));
                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(StatusColor));
            }
        }
    }

    public string? LocalFilePath
    {
        get => localFilePath;
        set
        {
            // Changing the path does not touch IsLocallyAvailable; callers must update both.
            if (localFilePath != value)
            {
                localFilePath = value;
                OnPropertyChanged(nameof(LocalFilePath));
            }
        }
    }

    public string StatusIcon => IsLocallyAvailable ? "[local] " : "[remote] ";

    public Brush StatusColor => IsLocallyAvailable ? Brushes.Green : Brushes.Gray;

    public double DownloadProgress
    {
        get => downloadProgress;
        set
        {
            // Changes of 0.01 or less are ignored and not stored, but for a step to 0 or to 100
            // percent, so a reset or a finished download always lands. Starting from 0.50, setting
            // 0.505 keeps 0.50, but setting 0.52 stores it and notifies.
            if (Math.Abs(downloadProgress - value) > 0.01 || (value is 0 or 100 && value != downloadProgress))
            {
                downloadProgress = value;
                OnPropertyChanged(nameof(DownloadProgress));
            }
        }
    }

    // INotifyPropertyChanged Implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills the name only when none is passed; every call in this class passes
    /// one explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
