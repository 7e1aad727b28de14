using RecompOne.Runtime.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NightmareCreatures.Tests;

/// <summary>A temporary working folder with a fresh game config, as the launcher has in its user folder.</summary>
sealed class TestFolder : IDisposable
{
    private readonly string previous = Directory.GetCurrentDirectory();
    public string Path { get; } = Directory.CreateTempSubdirectory("nc-test-").FullName;

    public TestFolder()
    {
        Directory.SetCurrentDirectory(Path);
        ConfigManager.Load();
    }

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(Path, true);
    }
}
