/*
 * Round-trips a firmware package through its zip: it saves a model with two binaries, then reads
 * the zip back and extracts it. It checks that PackagesManager lists the package while passing
 * over a file that is not a zip, then resaves it under a title with a slash. The CurrentDirectory
 * collection keeps xUnit from running it alongside other tests in that collection.
 */
using IotPackages.Models;
using IotPackages.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace IotControl.Tests;

[Collection("CurrentDirectory")]
public class FirmwarePackageTests : TempCurrentDirectory
{
    [Fact]
    public void SavedPackageReadsBackAndIsListedWhileABrokenZipIsSkipped()
    {
        File.WriteAllBytes(Path.Combine(Folder, "app.bin"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(Folder, "boot.bin"), [4, 5]);
        using (var model = new UiFirmwareModel(new FirmwareDefinition()))
        {
            model.Title = "Sensor";
            model.Version = "1.2";
            model.Description = "Test build";
            model.Firmware.Filename = Path.Combine(Folder, "app.bin");
            model.Bootloader.Filename = Path.Combine(Folder, "boot.bin");
            model.AssignPartitionLayout(UiFirmwareModel.PartitionLayouts.AgPartitions);
            Assert.True(model.SaveCompressed());
        }
        // The save has already created the Firmware folder, so this junk file sits next to the
        // real zip, yet the listing below must still hold one entry.
        File.WriteAllText(Path.Combine(Folder, "Data", "Firmware", "broken.zip"), "not a zip");

        using var read = new FirmwareDefinition(Path.Combine(Folder, "Data", "Firmware", "Sensor 1.2.zip"));
        Assert.Equal("Test build", read.Definition.Description);
        Assert.Equal("app.bin", read.Definition.Firmware.Filename);
        Assert.Equal(3211264, read.Definition.Storage.Offest);
        // Before extraction the filename is the bare stored name; afterwards it points at the
        // extracted copy, whose bytes must match the originals.
        read.ExtractToTempFolder();
        Assert.Equal([1, 2, 3], File.ReadAllBytes(read.Definition.Firmware.Filename));
        Assert.Equal([4, 5], File.ReadAllBytes(read.Definition.Bootloader.Filename));

        using var manager = new PackagesManager(NullLogger<PackagesManager>.Instance);
        var listed = Assert.Single(manager.Firmwares);
        Assert.Equal("Sensor", listed.Definition.Title);

        // A slash cannot stay in a file name, so the save must map it to an underscore.
        read.Definition.Title = "Sensor/Board";
        Assert.True(read.Save());
        Assert.True(File.Exists(Path.Combine(Folder, "Data", "Firmware", "Sensor_Board 1.2.zip")));
    }
}
