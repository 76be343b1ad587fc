/*
 * Wraps one synchronized package for the list, exposing its id, name and type and a view model of
 * its newest version.
 */
using System.Linq;
using IotPackagesCommon.Models;

namespace IotPackage.Models.LocalPackages;

/// <summary>
/// A package in the window's list, showing its newest version.
/// </summary>
public class LocalPackageViewModel
{
    private readonly ApiPackage package;

    public LocalPackageViewModel(ApiPackage package)
    {
        this.package = package;
        // The newest version has the latest ReleaseDate, with ties going to the higher Id; a
        // package with no versions gets a null SelectedVersion.
        var newest = package.Versions.OrderByDescending(v => v.ReleaseDate).ThenByDescending(v => v.Id).FirstOrDefault();
        SelectedVersion = newest == null ? null : new LocalPackageVersionViewModel(newest, package.Id);
    }

    public long Id => package.Id;
    public string Name => package.Name;
    public PackageType PackageType => package.PackageType;
    public string PackageTypeDisplay => package.PackageType.ToString();
    public LocalPackageVersionViewModel? SelectedVersion { get; }
}
