using System.Runtime.CompilerServices;
using FfbDoctor.Core.Platform;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FfbDoctor.Tests;

/// <summary>
/// A made-up home for the whole test run: HOME points at it, so the program's own classes read
/// and keep their files there. Tests run one at a time and each starts from an empty home.
/// </summary>
public static class TestHome
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "ffbdoctor-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Fresh();
    }

    public static SystemPaths Paths => SystemPaths.ForCurrentUser();

    /// <summary>Empties the home, leaving the folders every Windows profile has.</summary>
    public static SystemPaths Fresh()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
        var paths = Paths;
        Directory.CreateDirectory(paths.Documents);
        Directory.CreateDirectory(paths.LocalAppData);
        return paths;
    }

    /// <summary>Writes a file under the home and returns its full path.</summary>
    public static string Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
