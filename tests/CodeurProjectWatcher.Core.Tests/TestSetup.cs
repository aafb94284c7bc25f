using System.Runtime.CompilerServices;

// The stores share one data folder per process, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeurProjectWatcher.Core.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the application data folder at a fresh temporary folder before any store is touched,
    /// so no test writes into the real profile folder of whoever runs them.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfileFolder()
    {
        var folder = Directory.CreateTempSubdirectory("cpw-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("APPDATA", folder);
    }

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalsaVik", "CodeurProjectWatcher");
}
