using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoAny.Tests;

/// <summary>
/// Points the program's data folder (LocalApplicationData follows XDG_DATA_HOME on Linux) at a
/// fresh temporary folder for the whole run, so no test touches the real profile.
/// </summary>
internal static class TestDataRoot
{
    public static string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
    }
}
