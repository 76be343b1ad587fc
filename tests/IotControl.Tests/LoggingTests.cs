/*
 * Exercises the AgLog logging stack. A logger registered from configuration must write only the
 * entries its name filters allow to a dated file and raise OnLog for them. IsEnabled must take the
 * level from the first filter whose name prefixes the category. VerifyData must resolve the folder
 * and correct the batch settings. The first test runs both with and without a {ts} placeholder in
 * the folder.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selvaria.Logging;
using Selvaria.Logging.Interfaces;
using Selvaria.Logging.Models;
using Selvaria.Logging.Services;

namespace IotControl.Tests;

public class LoggingTests
{
    [Theory]
    [InlineData("")]
    [InlineData("{ts}")]
    public async Task RegisteredLoggerWritesFilteredEntriesToDatedFileAndRaisesOnLog(string subFolder)
    {
        var folder = Path.Combine(Path.GetTempPath(), "aglog-" + Guid.NewGuid());
        // Filters match category prefixes: Noisy entries need Warning or above, and all others
        // fall to Default at Information.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AgLog:FolderPath"] = Path.Combine(folder, subFolder),
            ["AgLog:FileNameTemplate"] = "test_{ts}.log",
            ["AgLog:Filters:0:Name"] = "Noisy",
            ["AgLog:Filters:0:Level"] = "Warning",
            ["AgLog:Filters:1:Name"] = "Default",
            ["AgLog:Filters:1:Level"] = "Information",
        }).Build();
        var services = new ServiceCollection().RegisterAgLogger(configuration).BuildServiceProvider();
        var raised = new ConcurrentBag<string>();
        services.GetRequiredService<ILogWriter>().OnLog += (_, e) => raised.Add(e.Message);
        var writerService = services.GetRequiredService<LoggerWriterService>();

        // The writer service is started before anything is logged, and the file is read only after
        // StopAsync, by which point the entries are expected on disk.
        await writerService.StartAsync(CancellationToken.None);
        var loggers = services.GetRequiredService<ILoggerFactory>();
        loggers.CreateLogger("Noisy.Part").LogInformation("noisy info");
        // Lower-case "noisy.part" still matches the Noisy filter, so this warning is kept while
        // the Information entry above is dropped.
        loggers.CreateLogger("noisy.part").LogWarning("noisy warning");
        loggers.CreateLogger("App").LogInformation("app info");
        loggers.CreateLogger("App").LogDebug("app debug");
        // Polls up to 100 times at 50 ms, five seconds in all, for the asynchronous OnLog of "app
        // info".
        for (var i = 0; i < 100 && !raised.Contains("app info"); i++)
            await Task.Delay(50);
        await writerService.StopAsync(CancellationToken.None);

        // {ts} is expected as the local date in yyyyMMdd form, in the folder and in the file name;
        // each line holds tab-separated category, level and message.
        var text = File.ReadAllText(Path.Combine(folder, subFolder.Replace("{ts}", $"{DateTime.Now:yyyyMMdd}"), $"test_{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("noisy warning", text);
        Assert.Contains("\tApp\tInformation\tapp info", text);
        Assert.DoesNotContain("noisy info", text);
        Assert.DoesNotContain("app debug", text);
        Assert.Contains("app info", raised);
        Assert.Contains("noisy warning", raised);
        Assert.DoesNotContain("app debug", raised);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void IsEnabledTakesFirstPrefixFilterElseDefault()
    {
        var options = new LogOptions
        {
            Filters =
            [
                new LogFilter { Name = "Device", Level = "Error" },
                new LogFilter { Name = "Broken", Level = "NoSuchLevel" },
                new LogFilter { Name = "Default", Level = "Information" },
            ]
        };
        var writer = new LogWriter(options);

        // "device.serial" matches "Device" regardless of case, so only Error and above pass.
        var device = new Logger(writer, "device.serial", options);
        Assert.False(device.IsEnabled(LogLevel.Warning));
        Assert.True(device.IsEnabled(LogLevel.Error));

        var other = new Logger(writer, "Other", options);
        Assert.False(other.IsEnabled(LogLevel.Debug));
        Assert.True(other.IsEnabled(LogLevel.Information));

        // A filter whose level does not parse disables its categories entirely, even at Critical.
        Assert.False(new Logger(writer, "Broken.Part", options).IsEnabled(LogLevel.Critical));
    }

    [Fact]
    public void VerifyDataResolvesFolderFormsAndCorrectsBatchLimits()
    {
        var name = "aglog-" + Guid.NewGuid();
        // The relative path is resolved against AppContext.BaseDirectory and created. A batch size
        // of 0 becomes 50, a 50 ms timeout becomes 1000, and with no filters a Default filter at
        // Trace is added.
        var relative = new LogOptions { FolderPath = "./" + name, BatchSize = 0, BatchTimeoutMilliseconds = 50 };
        relative.VerifyData();
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, name), relative.FolderPath);
        Assert.True(Directory.Exists(relative.FolderPath));
        Assert.Equal(50, relative.BatchSize);
        Assert.Equal(1000, relative.BatchTimeoutMilliseconds);
        Assert.Contains(relative.Filters, f => f.Name == "Default" && f.Level == "Trace");
        Directory.Delete(relative.FolderPath);

        var dot = new LogOptions { FolderPath = "." };
        dot.VerifyData();
        Assert.Equal(AppContext.BaseDirectory, dot.FolderPath);

        // {machine} becomes Environment.MachineName in an absolute path, and a batch size of 7 and
        // a 300 ms timeout are kept as given.
        var machine = new LogOptions { FolderPath = Path.Combine(Path.GetTempPath(), name, "{machine}"), BatchSize = 7, BatchTimeoutMilliseconds = 300 };
        machine.VerifyData();
        Assert.Equal(Path.Combine(Path.GetTempPath(), name, Environment.MachineName), machine.FolderPath);
        Assert.Equal(7, machine.BatchSize);
        Assert.Equal(300, machine.BatchTimeoutMilliseconds);
        Directory.Delete(Path.Combine(Path.GetTempPath(), name), true);
    }
}
