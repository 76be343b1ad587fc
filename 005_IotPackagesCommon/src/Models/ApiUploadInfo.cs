/*
 * Metadata for an upload: required title and version, plus description, category id and package
 * type.
 */
namespace IotPackagesCommon.Models;

public class ApiUploadInfo
{
    public required string Title { get; set; }
    public required string Version { get; set; }
    public string? Description { get; set; }
    public long CategoryId { get; set; }
    public PackageType PackageType { get; set; }
}
