/*
 * Finds a Steam install and lists the games in each of its libraries. Call FindSteamRoot first,
 * then pass its result to FindLibraries, then pass that list to FindApps. FindLibraries and
 * TryReadManifest read Steam's text files through the Vdf parser, and each readable manifest
 * becomes a SteamApp. On Windows the registry is tried before a fixed folder under Program Files
 * (x86).
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace FfbDoctor.Core.Steam;

/// <summary>
/// Finds a Steam installation and the games it has installed.
/// </summary>
/// <remarks>
/// A game's files live inside a <i>library</i>, and a Steam account can have
/// several. <c>steamapps/libraryfolders.vdf</c> lists them.
/// </remarks>
public static class SteamLibrary
{
    /// <summary>Finds the Steam root — the folder holding <c>steamapps</c>.</summary>
    public static string? FindSteamRoot()
    {
        // A registry path that is missing on disk is not returned; the fixed folder below is tried
        // instead.
        if (OperatingSystem.IsWindows())
        {
            var fromRegistry = ReadSteamRootFromRegistry();
            if (fromRegistry is not null && Directory.Exists(fromRegistry))
            {
                return fromRegistry;
            }
        }

        // On a system without this folder the call can return an empty string, so the emptiness
        // check is needed before combining.
        var programFilesX86 = Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(programFilesX86))
        {
            var fallback = Path.Combine(programFilesX86, "Steam");
            if (Directory.Exists(fallback))
            {
                return fallback;
            }
        }

        return null;
    }

    /// <summary>Lists every Steam library folder, including the main one.</summary>
    public static IReadOnlyList<string> FindLibraries(string steamRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(steamRoot);

        // The root goes in first, so the main library is listed even when libraryfolders.vdf is
        // missing or leaves it out.
        var libraries = new List<string> { steamRoot };

        var vdfPath = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdfPath))
        {
            var vdf = Vdf.ParseFile(vdfPath);
            var folders = vdf["libraryfolders"] ?? vdf["LibraryFolders"];

            // libraryfolders.vdf has kept very different shapes:
            //   old:  "libraryfolders" { "1" "D:\Games\Steam" }
            //   new:  "libraryfolders" { "1" { "path" "D:\Games\Steam" ... } }
            // and "0" is not always the main library.
            foreach (var (key, node) in folders?.Children ?? [])
            {
                // Only keys made entirely of digits name a library; other children of the
                // libraryfolders object are skipped.
                if (!key.All(char.IsAsciiDigit))
                {
                    continue;
                }

                // The old shape gives a scalar Value, and the new shape gives an object whose
                // "path" child holds the folder.
                var path = node.Value ?? node.GetString("path");
                if (!string.IsNullOrWhiteSpace(path))
                {
                    libraries.Add(path);
                }
            }
        }

        // Distinct keeps the first of each duplicate, so the root stays first. On Windows
        // "C:/Steam" and "c:\steam" both become one full path, and only the first is kept.
        return libraries
            .Select(p => Path.GetFullPath(p.Replace('/', Path.DirectorySeparatorChar)))
            .Distinct(PathComparer)
            .ToList();
    }

    /// <summary>Lists the games installed in the given libraries.</summary>
    public static IReadOnlyList<SteamApp> FindApps(IEnumerable<string> libraries)
    {
        ArgumentNullException.ThrowIfNull(libraries);

        var apps = new List<SteamApp>();

        foreach (var library in libraries)
        {
            var appsDir = Path.Combine(library, "steamapps");
            if (!Directory.Exists(appsDir))
            {
                continue;
            }

            foreach (var manifest in Directory.EnumerateFiles(appsDir, "appmanifest_*.acf"))
            {
                var app = TryReadManifest(manifest, library);
                if (app is not null)
                {
                    apps.Add(app);
                }
            }
        }

        return apps;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadSteamRootFromRegistry()
    {
        // The current-user SteamPath value is turned into a full path after its forward slashes
        // become backslashes.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        var path = key?.GetValue("SteamPath") as string;

        if (!string.IsNullOrEmpty(path))
        {
            return Path.GetFullPath(path.Replace('/', '\\'));
        }

        // The machine-wide keys are tried in this order, and the value found is returned as
        // stored. FindSteamRoot still checks that the folder exists.
        foreach (var keyPath in new[] { @"SOFTWARE\WOW6432Node\Valve\Steam", @"SOFTWARE\Valve\Steam" })
        {
            using var machine = Registry.LocalMachine.OpenSubKey(keyPath);
            var installPath = machine?.GetValue("InstallPath") as string;
            if (!string.IsNullOrEmpty(installPath))
            {
                return installPath;
            }
        }

        return null;
    }

    public static SteamApp? TryReadManifest(string manifestPath, string libraryPath)
    {
        try
        {
            var vdf = Vdf.ParseFile(manifestPath);
            var state = vdf["AppState"];

            var appId = state?.GetString("appid");
            var installDir = state?.GetString("installdir");

            // A manifest without an AppState object, appid or installdir yields null, while a
            // missing name becomes an empty string.
            if (state is null || appId is null || installDir is null)
            {
                return null;
            }

            return new SteamApp(
                AppId: appId,
                Name: state.GetString("name") ?? string.Empty,
                InstallDir: installDir,
                BuildId: state.GetString("buildid"),
                LibraryPath: libraryPath,
                ManifestPath: manifestPath);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            // A malformed or unreadable manifest should not abort the scan.
            return null;
        }
    }

    /// <summary>
    /// Paths compare without case on Windows and with case elsewhere.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
