namespace IotPackage.Models
{
    /// <summary>
    /// What a package item asks the Packages window to do.
    /// </summary>
    public enum PackageControlActionType
    {
        UploadToServer,
        DeletePackageLocal,
        DeletePackageRemote,
        ChangePackageType,
        Download
    }
}
