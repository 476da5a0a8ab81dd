using System.Runtime.CompilerServices;

namespace DALRIRIO.Licensing.Tests;

internal static class TestEnvironment
{
    /// <summary>Keeps the library's data folder in a fresh temporary folder, away from the user's own.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "dalririo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
