using System.Runtime.CompilerServices;
using Xunit;

// The tests share process-wide state: the folders below and the platform session.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARBEVEL.Architecture.Tests;

internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "garbevel-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// LocalApplicationData (export.json) and MyDocuments (the default export folder) resolve
    /// under a temporary home, and no platform URL comes from the machine.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("OHANADB_PLATFORM_URL", null);
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
