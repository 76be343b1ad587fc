/*
 * Kinds of package; Unknown is first, so it is the default value.
 */
namespace IotPackagesCommon.Models;

public enum PackageType
{
    Unknown,
    Application,
    Installer,
    Firmware,
    Data,
    Documents,
    Files,
    MultiFile
}
