/*
 * A package with an optional category, a type that defaults to Unknown, and its list of versions.
 */
namespace IotPackagesCommon.Models;

public class ApiPackage
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long? CategoryId { get; set; }
    public PackageType PackageType { get; set; } = PackageType.Unknown;
    public List<ApiPackageVersion> Versions { get; set; } = [];
}
