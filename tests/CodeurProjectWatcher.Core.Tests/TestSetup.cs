using System.Runtime.CompilerServices;

// The stores share one data folder per process, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeurProjectWatcher.Core.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the application data folder at a fresh temporary folder before any store is touched,
    /// so no test writes into the real profile folder of whoever runs them. Windows ignores the
    /// variable, so the tests refuse to run there.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfileFolder()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The tests run on Linux, where the profile folder can be redirected.");

        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cpw-tests-").FullName);
    }

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalsaVik", "CodeurProjectWatcher");
}
