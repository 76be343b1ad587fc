namespace IotControl.Tests;

[CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
public class CurrentDirectoryCollection;

/// <summary>
/// Runs each test in a new temp folder as the current directory, where the program keeps Data/.
/// </summary>
public abstract class TempCurrentDirectory : IDisposable
{
    private readonly string previous = Directory.GetCurrentDirectory();

    protected TempCurrentDirectory()
    {
        Folder = Directory.CreateTempSubdirectory("iot-").FullName;
        Directory.SetCurrentDirectory(Folder);
    }

    protected string Folder { get; }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(Folder, true);
    }
}
