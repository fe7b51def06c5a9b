using System.Runtime.CompilerServices;

// The tests share one data folder, credential store and port allocator, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CynoNix.Tests;

internal static class TestSetup
{
    /// <summary>Keeps the tests' saved entries, logs and configs out of the user's own data folder.</summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void UseOwnDataFolder()
    {
        var folder = Directory.CreateTempSubdirectory("cynonix-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
}
