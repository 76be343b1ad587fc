namespace IotPackage.Models.Config
{
    /// <summary>
    /// "PackageManager" section: where the synchronized data and the downloaded versions are kept.
    /// </summary>
    public class PackageManagerConfig
    {
        public string LocalDataFile { get; set; } = "Data/packages.json";
        public string DownloadFolder { get; set; } = "Data/Packages";
    }
}
