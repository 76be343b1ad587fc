/*
 * Request pairing a package id with the type it should change to.
 */
namespace IotPackagesCommon.Models;

public class ApiChangePackageType
{
    public long PackageId { get; set; }
    public PackageType NewPackageType { get; set; }
}
