/*
 * One version of a package: its number string, release time, optional description and two optional
 * file names.
 */
namespace IotPackagesCommon.Models;

public class ApiPackageVersion
{
    public long Id { get; set; }
    public string VersionNumber { get; set; } = string.Empty;
    public DateTime ReleaseDate { get; set; }
    public string? Description { get; set; }
    public string? FileName { get; set; }
    public string? LocalFileName { get; set; }
}
