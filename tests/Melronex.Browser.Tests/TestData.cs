using System.Runtime.CompilerServices;

namespace Melronex.Browser.Tests;

internal static class TestData
{
    // LocalApplicationData follows XDG_DATA_HOME on Linux; HistoryStorage keeps its settings path in a
    // static field, so the folder is set before any test touches the program's classes.
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), "melronex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "melronex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
