using System.Text.RegularExpressions;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Steam;

namespace FfbDoctor.Core.Capture;

/// <summary>
/// What to collect. Explicit known paths only; the Moza data folder under AppData is discovered by name because it is
/// not a universal path.
/// </summary>
public static partial class CaptureSourceCatalog
{
    private const long KB = 1024;

    private const long MB = 1024 * 1024;

    private static readonly string[] TextConfig = ["*.ini", "*.lut", "*.txt", "*.json", "*.cfg", "*.csv", "*.xml", "*.yaml", "*.yml"];

    private static readonly string[] MediaAndBinaries =
    [
        "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.dds", "*.ico",
        "*.mp4", "*.webm", "*.avi",
        "*.exe", "*.dll", "*.pdb", "*.dmp", "*.ttf", "*.otf", "*.qm", "*.pak", "*.ucas", "*.utoc"
    ];

    private static readonly string[] BrowserProfileDirs =
    [
        "Cache", "Code Cache", "GPUCache", "DawnCache", "GrShaderCache", "ShaderCache", "QtWebEngine",
        "webcache", "blob_storage", "Local Storage", "Session Storage", "IndexedDB", "Network", "Service Worker",
        "databases"
    ];

    public static IReadOnlyList<CaptureSource> Build(CaptureEnvironment env)
    {
        // Paths, SteamApps, InstallOverrides and ExtraPaths are read without further null checks.
        ArgumentNullException.ThrowIfNull(env);

        SystemPaths paths = env.Paths;
        var sources = new List<CaptureSource>();

        // Sources are added in a fixed order and returned in that order; ids must stay distinct
        // because each source also names its own zip folder.
        AddSteam(sources, env);
        AddAc1(sources, paths, ResolveInstall(env, KnownGames.Ac1, "Assetto Corsa"));
        AddAcEvo(sources, paths, ResolveInstall(env, KnownGames.AcEvo, "Assetto Corsa EVO"));
        AddAcRally(sources, paths, ResolveInstall(env, KnownGames.AcRally, "Assetto Corsa Rally"));
        AddMoza(sources, env);
        AddExtras(sources, env.ExtraPaths);

        return sources;
    }

    /// <summary>Install folder for a known game: the Steam library entry, or the override for non-Steam copies.</summary>
    public static string? ResolveInstall(CaptureEnvironment env, GameInfo game, string steamName)
    {
        ArgumentNullException.ThrowIfNull(env);
        ArgumentNullException.ThrowIfNull(game);

        // An override always wins, even over a Steam install of the same game, and its value is
        // returned as-is.
        if (env.InstallOverrides.TryGetValue(game.Id, out string? overrideDir))
        {
            return overrideDir;
        }

        // Matching on app id comes first; the name match only catches entries whose id differs,
        // and the first hit wins when several share a name.
        SteamApp? app = env.SteamApps.FirstOrDefault(a => a.AppId == game.SteamAppId)
                       ?? env.SteamApps.FirstOrDefault(a => string.Equals(a.Name, steamName, StringComparison.OrdinalIgnoreCase));
        return app?.InstallPath;
    }

    /// <summary>
    /// Manifests are captured for every known Assetto Corsa app id plus anything whose name mentions Assetto Corsa.
    /// </summary>
    public static bool IsRelevantSteamApp(SteamApp app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Any app whose name contains "Assetto Corsa" counts, so DLC or unknown editions are also
        // captured.
        return KnownGames.BySteamAppId(app.AppId) is not null || app.Name.Contains("Assetto Corsa", StringComparison.OrdinalIgnoreCase);
    }

    private static void AddSteam(List<CaptureSource> sources, CaptureEnvironment env)
    {
        if (env.SteamRoot is not null)
        {
            sources.Add(new CaptureSource
            {
                Id = "steam.libraryfolders",
                Description = "Steam library folder list",
                Root = Path.Combine(env.SteamRoot, "steamapps", "libraryfolders.vdf"),
                ZipFolder = "steam"
            });
        }

        foreach (SteamApp app in env.SteamApps.Where(IsRelevantSteamApp))
        {
            sources.Add(new CaptureSource
            {
                Id = "steam.appmanifest-" + app.AppId,
                Description = $"Steam manifest for {app.Name} (build id)",
                Root = app.ManifestPath,
                ZipFolder = "steam"
            });
        }
    }

    private static void AddAc1(List<CaptureSource> sources, SystemPaths p, string? install)
    {
        string userRoot = Path.Combine(p.Documents, "Assetto Corsa");

        sources.Add(new CaptureSource
        {
            Id = "ac1.documents-cfg",
            Description = "AC1 user config: controls.ini, ff_post_process.ini, user_ff.ini, CSP user options in extension/, control presets",
            Root = Path.Combine(userRoot, "cfg"),
            ZipFolder = "games/ac1/documents-cfg",
            Include = TextConfig,
            Exclude = ["race.ini"],
            MaxFileBytes = 1 * MB,
            MaxTotalBytes = 32 * MB
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.documents-logs",
            Description = "AC1 and CSP logs (FFB device init, CSP FFB Tweaks messages)",
            Root = Path.Combine(userRoot, "logs"),
            ZipFolder = "games/ac1/documents-logs",
            Include = ["*.txt", "*.log"],
            MaxDepth = 0,
            MaxFileBytes = 8 * MB,
            MaxTotalBytes = 24 * MB
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.content-manager",
            Description = "Content Manager data folder (listing only; Values.data holds account details)",
            Root = Path.Combine(p.LocalAppData, "AcTools Content Manager"),
            ZipFolder = "games/ac1/content-manager",
            Mode = CaptureMode.ListingOnly,
            MaxDepth = 1
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.content-manager-presets",
            Description = "Content Manager presets (controls, CSP)",
            Root = Path.Combine(p.LocalAppData, "AcTools Content Manager", "Presets"),
            ZipFolder = "games/ac1/content-manager-presets",
            Exclude = MediaAndBinaries,
            MaxDepth = 3,
            MaxFileBytes = 256 * KB,
            MaxTotalBytes = 8 * MB
        });

        // User folders in Documents and AppData are added even without a known install; only
        // install-relative sources need the install folder.
        if (install is null)
        {
            return;
        }

        sources.Add(new CaptureSource
        {
            Id = "ac1.install",
            Description = "AC1 install folder (listing; dwrite.dll means CSP is installed)",
            Root = install,
            ZipFolder = "games/ac1/install",
            Mode = CaptureMode.ListingOnly,
            MaxDepth = 0
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.system-cfg",
            Description = "AC1 system config: assetto_corsa.ini ([FF_EXPERIMENTAL] gyro, damper; FF_SKIP_STEPS)",
            Root = Path.Combine(install, "system", "cfg"),
            ZipFolder = "games/ac1/system-cfg",
            Include = TextConfig,
            MaxDepth = 0
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.install-cfg",
            Description = "AC1 install cfg folder (defaults, if present)",
            Root = Path.Combine(install, "cfg"),
            ZipFolder = "games/ac1/install-cfg",
            Include = TextConfig,
            MaxDepth = 1
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.csp-config",
            Description = "CSP default configs (FFB Tweaks defaults live here; user overrides are in Documents cfg/extension)",
            Root = Path.Combine(install, "extension", "config"),
            ZipFolder = "games/ac1/csp-config",
            Include = TextConfig,
            MaxDepth = 0,
            MaxTotalBytes = 16 * MB
        });
        sources.Add(new CaptureSource
        {
            Id = "ac1.csp-root",
            Description = "CSP extension folder (listing; version files)",
            Root = Path.Combine(install, "extension"),
            ZipFolder = "games/ac1/csp-root",
            Mode = CaptureMode.ListingOnly,
            MaxDepth = 1
        });
    }

    private static void AddAcEvo(List<CaptureSource> sources, SystemPaths p, string? install)
    {
        sources.Add(new CaptureSource
        {
            Id = "acevo.saved-games-ace",
            Description = "AC EVO user config since 0.5.2 (FFB settings file name unknown; ffb.lut may be here)",
            Root = Path.Combine(p.SavedGames, "ACE"),
            ZipFolder = "games/acevo/saved-games-ace",
            Exclude = MediaAndBinaries,
            ExcludeDirectories = ["Replays", "Replay", "Screenshots", "Crashes", "CrashDumps", "Cache", "ShaderCache"],
            MaxFileBytes = 2 * MB,
            MaxTotalBytes = 48 * MB
        });
        // The root is a single file path, not a folder, so this source captures just that one
        // file.
        sources.Add(new CaptureSource
        {
            Id = "acevo.saved-games-ffb-lut",
            Description = "Hidden AC EVO FFB LUT in the Saved Games root (some guides put it here)",
            Root = Path.Combine(p.SavedGames, "ffb.lut"),
            ZipFolder = "games/acevo/saved-games"
        });
        sources.Add(new CaptureSource
        {
            Id = "acevo.documents-ace",
            Description = "AC EVO config location before 0.5.2 (stale files can linger)",
            Root = Path.Combine(p.Documents, "ACE"),
            ZipFolder = "games/acevo/documents-ace",
            Exclude = MediaAndBinaries,
            ExcludeDirectories = ["Replays", "Replay", "Screenshots", "Crashes", "CrashDumps", "Cache", "ShaderCache"],
            MaxFileBytes = 2 * MB,
            MaxTotalBytes = 48 * MB
        });

        if (install is null)
        {
            return;
        }

        sources.Add(new CaptureSource
        {
            Id = "acevo.install",
            Description = "AC EVO install folder: listing plus small text configs (defaults, ffb.lut)",
            Root = install,
            ZipFolder = "games/acevo/install",
            Include = TextConfig,
            MaxDepth = 2,
            MaxFileBytes = 512 * KB,
            MaxTotalBytes = 16 * MB,
            MaxFiles = 500
        });
    }

    private static void AddAcRally(List<CaptureSource> sources, SystemPaths p, string? install)
    {
        string saved = Path.Combine(p.LocalAppData, "acr", "Saved");

        sources.Add(new CaptureSource
        {
            Id = "acrally.config",
            Description = "AC Rally Unreal config: Windows/Input.ini ([/script/dmengine.dminputsettings] FFB multipliers), GameUserSettings.ini",
            Root = Path.Combine(saved, "Config"),
            ZipFolder = "games/acrally/config",
            Exclude = MediaAndBinaries,
            ExcludeDirectories = ["CrashReportClient"],
            MaxDepth = 3
        });
        sources.Add(new CaptureSource
        {
            Id = "acrally.savegames",
            Description = "AC Rally save games (menu FFB values may be stored here)",
            Root = Path.Combine(saved, "SaveGames"),
            ZipFolder = "games/acrally/savegames",
            Exclude = MediaAndBinaries,
            MaxDepth = 3,
            MaxFileBytes = 2 * MB,
            MaxTotalBytes = 32 * MB
        });
        sources.Add(new CaptureSource
        {
            Id = "acrally.logs",
            Description = "AC Rally current log (input device and FFB init)",
            Root = Path.Combine(saved, "Logs"),
            ZipFolder = "games/acrally/logs",
            Include = ["*.log"],
            Exclude = ["*-backup-*"],
            MaxDepth = 0,
            MaxFileBytes = 16 * MB
        });
        sources.Add(new CaptureSource
        {
            Id = "acrally.saved",
            Description = "AC Rally Saved folder (listing)",
            Root = saved,
            ZipFolder = "games/acrally/saved",
            Mode = CaptureMode.ListingOnly,
            MaxDepth = 3
        });

        // Without an install folder only the Saved-folder sources are added.
        if (install is not null)
        {
            sources.Add(new CaptureSource
            {
                Id = "acrally.install",
                Description = "AC Rally install folder (listing)",
                Root = install,
                ZipFolder = "games/acrally/install",
                Mode = CaptureMode.ListingOnly,
                MaxDepth = 3
            });
        }
    }

    private static void AddMoza(List<CaptureSource> sources, CaptureEnvironment env)
    {
        SystemPaths p = env.Paths;

        // The same folder name can exist under several bases, so the label is part of the id and
        // zip folder to keep them apart.
        foreach ((string label, string basePath) in new[]
        {
            ("roaming", p.RoamingAppData), ("local", p.LocalAppData), ("locallow", p.LocalLowAppData),
            ("programdata", p.ProgramData), ("documents", p.Documents)
        })
        {
            foreach (string folder in FindMozaFolders(basePath))
            {
                string name = Path.GetFileName(folder);
                // The slug is used rather than the raw name so ids and archive paths hold only
                // lowercase letters, digits and dashes.
                string slug = Slug(name);

                sources.Add(new CaptureSource
                {
                    Id = "moza.data." + label + "-" + slug,
                    Description = $"Pit House / MOZA data folder ({label}\\{name}): presets and settings, format unknown",
                    Root = folder,
                    ZipFolder = "moza/data/" + label + "-" + slug,
                    Exclude = MediaAndBinaries,
                    ExcludeDirectories = BrowserProfileDirs,
                    MaxFileBytes = 1 * MB,
                    MaxTotalBytes = 32 * MB,
                    MaxFiles = 1000
                });
            }
        }

        int n = 0;
        // Duplicates that differ only in case are dropped so the same folder is not collected
        // twice; the first directory keeps the plain id and later ones get "-2", "-3" by order.
        foreach (string dir in env.PitHouseInstallDirs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            n++;
            sources.Add(new CaptureSource
            {
                Id = n == 1 ? "moza.pithouse-install" : $"moza.pithouse-install-{n}",
                Description = "Pit House install folder: listing plus small configs (shipped game presets)",
                Root = dir,
                ZipFolder = n == 1 ? "moza/pithouse-install" : $"moza/pithouse-install-{n}",
                Include = ["*.json", "*.ini", "*.xml", "*.cfg", "*.conf", "*.yaml", "*.yml"],
                ExcludeDirectories = BrowserProfileDirs,
                MaxDepth = 3,
                MaxFileBytes = 512 * KB,
                MaxTotalBytes = 16 * MB,
                MaxFiles = 500
            });
        }
    }

    public static IEnumerable<string> FindMozaFolders(string? basePath)
    {
        // Missing or empty base paths are common, for example when a known folder is absent, and
        // simply yield nothing.
        if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
        {
            return [];
        }

        try
        {
            // Sorting makes source order and ids stable between runs; ToList runs the enumeration
            // inside the try so access errors are caught here rather than later by the caller.
            return Directory.EnumerateDirectories(basePath)
                .Where(d => MozaFolderName().IsMatch(Path.GetFileName(d)))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static void AddExtras(List<CaptureSource> sources, IReadOnlyList<string> extras)
    {
        for (int i = 0; i < extras.Count; i++)
        {
            string full = Path.GetFullPath(extras[i]);
            // Trailing separators are trimmed first because GetFileName of "C:\x\" is empty.
            // Numbering by position keeps ids unique when two extras share a name, e.g. the second
            // "D:\a\logs" and "E:\logs" give "2-logs" and "3-logs" style ids.
            string id = $"{i + 1}-{Slug(Path.GetFileName(full.TrimEnd('\\', '/')))}";

            sources.Add(new CaptureSource
            {
                Id = "extra." + id,
                Description = "Included with --include",
                Root = full,
                ZipFolder = File.Exists(full) ? "extra" : "extra/" + id,
                MaxFileBytes = 32 * MB,
                MaxTotalBytes = 128 * MB
            });
        }
    }

    private static string Slug(string name)
    {
        // Lowercasing happens before the replace because the pattern only keeps a-z and 0-9; "Pit
        // House" becomes "pit-house" and "MOZA_Data" becomes "moza-data".
        string slug = NonSlugChars().Replace(name.ToLowerInvariant(), "-").Trim('-');
        // A name with no letters or digits, such as "___", leaves nothing, so a fixed fallback
        // keeps the id and zip folder non-empty.
        return slug.Length == 0 ? "folder" : slug;
    }

    /// <summary>
    /// Matching is by substring, so any folder whose name contains one of these words, even as part
    /// of a longer name, is picked up.
    /// </summary>
    [GeneratedRegex("moza|pit\\s*house|gudsen", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MozaFolderName();

    [GeneratedRegex("[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex NonSlugChars();
}
