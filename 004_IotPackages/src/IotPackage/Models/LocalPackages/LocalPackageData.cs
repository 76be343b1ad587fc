using System;
using System.Collections.Generic;
using IotPackagesCommon.Models;

namespace IotPackage.Models.LocalPackages;

/// <summary>
/// The categories and packages as last synchronized, saved as JSON with the local files they know.
/// </summary>
public class LocalPackageData
{
    public List<ApiCategory> Categories { get; set; } = [];
    public List<ApiPackage> Packages { get; set; } = [];
    public DateTime LastSyncTime { get; set; } = DateTime.MinValue;
}
