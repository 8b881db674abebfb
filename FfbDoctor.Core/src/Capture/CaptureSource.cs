using FfbDoctor.Core.Games;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Steam;

namespace FfbDoctor.Core.Capture;

/// <summary>
/// One capture rule from <c>capture-manifest.yaml</c>: a directory (host path with
/// <c>${var}</c> placeholders), how to enumerate it, and which files inside are worth having.
/// </summary>
public sealed record CaptureSource
{
    public required string Id { get; init; }
    public required string Description { get; init; }

    /// <summary>Host path with <c>${var}</c> placeholders, resolved at capture time.</summary>
    public required string Root { get; init; }

    /// <summary>Folder name inside the zip (defaults to <see cref="Id"/>).</summary>
    public required string ZipFolder { get; init; }

    /// <summary>
    /// Left unset, this takes the default value of CaptureMode.
    /// </summary>
    public CaptureMode Mode { get; init; }

    /// <summary>
    /// Directory levels below Root that enumeration may descend; defaults to 6.
    /// </summary>
    public int MaxDepth { get; init; } = 6;

    public IReadOnlyList<string> Include { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Exclude { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ExcludeDirectories { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Per-file size cap: 2 * 1024 * 1024 = 2,097,152 bytes (2 MiB).
    /// </summary>
    public long MaxFileBytes { get; init; } = 2 * 1024 * 1024;

    /// <summary>
    /// The L suffix makes the product long; 64 * 1024 * 1024 = 67,108,864 bytes (64 MiB), 32 times
    /// MaxFileBytes.
    /// </summary>
    public long MaxTotalBytes { get; init; } = 64L * 1024 * 1024;

    public int MaxFiles { get; init; } = 2000;

    /// <summary>
    /// Cap on entries in the directory listing, kept separate from MaxFiles (2000) so a listing may
    /// cover ten times more entries than are copied.
    /// </summary>
    public int MaxListingEntries { get; init; } = 20000;
}

/// <summary>Everything the catalogue's host paths may expand against.</summary>
public sealed record CaptureEnvironment
{
    /// <summary>
    /// Required, unlike the other members, which default to empty collections or null.
    /// </summary>
    public required SystemPaths Paths { get; init; }

    /// <summary>Steam install root as discovered, or <c>null</c> when no Steam was found.</summary>
    public string? SteamRoot { get; init; }

    /// <summary>Every installed app's install directory.</summary>
    public IReadOnlyList<SteamApp> SteamApps { get; init; } = Array.Empty<SteamApp>();

    /// <summary>
    /// Known catalogue games' install directories (from detection), used when the catalogue
    /// has no Steam appid for a game but detection found it — e.g. a second Steam library.
    /// </summary>
    public IReadOnlyDictionary<GameId, string> InstallOverrides { get; init; } =
        new Dictionary<GameId, string>();

    /// <summary>Pit House install directories (Custom Software Path too).</summary>
    public IReadOnlyList<string> PitHouseInstallDirs { get; init; } = Array.Empty<string>();

    /// <summary>Extra roots from the user's <c>--path</c> flags.</summary>
    public IReadOnlyList<string> ExtraPaths { get; init; } = Array.Empty<string>();
}
