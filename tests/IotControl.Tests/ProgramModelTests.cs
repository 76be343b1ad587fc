/*
 * Checks that settings saved to disk come back on the next Load, and that renaming a device type
 * through the shared converter updates the title of another device model using the same type. The
 * class derives from TempCurrentDirectory and joins the "CurrentDirectory" collection, which runs
 * without parallelism because each test changes the process-wide current directory.
 */
using Iot.Common;
using IotControlDradato2025.Models;
using IotControlDradato2025.UiModels;

namespace IotControl.Tests;

[Collection("CurrentDirectory")]
public class ProgramModelTests : TempCurrentDirectory
{
    [Fact]
    public void SettingsSavedOnCloseAreLoadedAtTheNextStart()
    {
        var settings = IotControlSettings.Load();
        // This is the value Load gives in a fresh temp folder, before any Save has written a file
        // there.
        Assert.Equal(30880, settings.TcpServerPort);
        settings.MainWindowPos.Set(10, 20, 640, 480);
        settings.SerialAutoConnect = ["CH340"];
        settings.Save();

        var loaded = IotControlSettings.Load();

        // The file path is relative to the current directory, so it lands in this test's temp
        // folder.
        Assert.True(File.Exists(Path.Combine(Folder, "Data", "settings.json")));
        Assert.Equal((10, 20, 640, 480), (loaded.MainWindowPos.Left, loaded.MainWindowPos.Top, loaded.MainWindowPos.Width, loaded.MainWindowPos.Height));
        Assert.Equal(["CH340"], loaded.SerialAutoConnect);
    }

    [Fact]
    public void RenamedDeviceTypeShowsInEveryTabOfThatType()
    {
        var settings = new IotControlSettings();
        using var first = new DeviceUiModel(new IotDevice(new IotClient("COM1", Stream.Null, Stream.Null)), settings);
        using var second = new DeviceUiModel(new IotDevice(new IotClient("COM2", Stream.Null, Stream.Null)), settings);
        var changed = new List<string?>();
        second.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        // The definition comes from the first model, and the change reaches the second only
        // through the shared DeviceIdConverter.Instance.
        var definition = first.DeviceTypeDef;
        definition.Name = "Thermostat";
        DeviceIdConverter.Instance.AddDeviceType(definition);

        Assert.Equal("COM2 (Thermostat, Status 0)", second.Title);
        Assert.Contains(nameof(DeviceUiModel.Title), changed);
    }
}
