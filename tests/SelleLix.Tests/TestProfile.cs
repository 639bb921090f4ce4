using System.Runtime.CompilerServices;

// The stand-in AutoCAD session is process-wide, as AutoCAD's is: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelleLix.Tests;

/// <summary>Points the user profile (HOME, XDG_CONFIG_HOME: %APPDATA% on Linux) at a temporary
/// folder before any test runs, so tests never touch the real user profile.</summary>
internal static class TestProfile
{
    /// <summary>
    /// The process id keeps two concurrent test runs from sharing one profile folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sellelix-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs when the test assembly loads, before any test reads the profile.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // .NET answers "" for %APPDATA% while XDG_CONFIG_HOME does not exist.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
    }
}
