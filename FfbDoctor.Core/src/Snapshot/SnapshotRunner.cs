using FfbDoctor.Core.Fanatec;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Processes;
using FfbDoctor.Core.Readers;
using FfbDoctor.Core.Steam;
using FfbDoctor.Core.Telemetry;

namespace FfbDoctor.Core.Snapshot;

/// <summary>What the snapshot reads from, gathered by the caller and passed in.</summary>
public sealed record SnapshotInputs
{
    public required SystemPaths Paths { get; init; }
    public required string ToolVersion { get; init; }
    /// <summary>
    /// Taken when the inputs are built, not when Take runs.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;

    /// <summary>Installed games found by the launcher.</summary>
    public IReadOnlyList<SteamApp> SteamApps { get; init; } = Array.Empty<SteamApp>();

    /// <summary>Per-game install folders the launcher could not find (GOG, Epic, ...).</summary>
    public IReadOnlyDictionary<GameId, string> InstallOverrides { get; init; } = new Dictionary<GameId, string>();

    /// <summary>The Moza plugin catalog, when it could be read.</summary>
    public MozaSdkDumpResult? SdkDump { get; init; }
    public string? SdkMissingReason { get; init; }

    public IReadOnlyList<ProcessRecord> Processes { get; init; } = Array.Empty<ProcessRecord>();

    /// <summary>The Fanatec wheel, when it was there to ask.</summary>
    public FanatecLiveRead? Fanatec { get; init; }

    /// <summary>A recorded session, when there is one.</summary>
    public SessionMetrics? Session { get; init; }

    /// <summary>How to describe a session, for the chain: "recording" or "quick note".</summary>
    public string SessionSource { get; init; } = "recording";

    /// <summary>
    /// On by default; when on, paths are redacted against the user's profile folder.
    /// </summary>
    public bool RedactPaths { get; init; } = true;
}

/// <summary>
/// The one place a snapshot is assembled. Everything external (the process table, the launcher,
/// the plugin catalog) was fetched by the caller and is passed in, so the order, the redaction and the
/// missing-file stories are all decided here, by one path, the same way for every caller.
/// </summary>
public static class SnapshotRunner
{
    public static SettingsSnapshot Take(GameId game, SnapshotInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var info = KnownGames.Get(game);
        var paths = inputs.Paths;
        // Every path that ends up in the snapshot goes through this builder's redactor.
        var builder = new SnapshotBuilder(inputs.RedactPaths ? new PathRedactor(paths.UserProfile) : PathRedactor.None);

        var appFound = inputs.SteamApps.FirstOrDefault(a => a.AppId == info.SteamAppId);
        // An override wins over the launcher's path, so games installed elsewhere are still found.
        // With neither, the path is null and the reader must cope.
        var installPath = inputs.InstallOverrides.TryGetValue(game, out var over) ? over : appFound?.InstallPath;

        switch (game)
        {
            case GameId.Ac1:
                new Ac1Reader(Path.Combine(paths.Documents, "Assetto Corsa"), installPath).Read(builder);
                break;
            case GameId.AcEvo:
                new AcEvoReader(paths).Read(builder);
                break;
            case GameId.AcRally:
                new AcRallyReader(paths).Read(builder);
                break;
            // An unsupported game still yields a snapshot: the later readers run, and the gap is
            // listed by name.
            default:
                builder.Missing(info.DisplayName, "Not supported yet.");
                break;
        }

        // The game readers run first; the readers after them can replace settings with the same
        // id, because Add keeps the last one found.
        new PitHouseReader(Path.Combine(paths.Documents, "MOZA Pit House", "Presets")).Read(builder, game);

        MozaSdkReader.Read(builder, inputs.SdkDump, inputs.SdkMissingReason);

        FanatecReader.Read(builder, inputs.Fanatec);

        // Session settings are added last, so they win over any earlier setting with the same id.
        if (inputs.Session is { } session)
        {
            // The source label is redacted too, as it may hold a file path.
            foreach (var setting in SessionAnalysis.ToSettings(session, builder.Redact(inputs.SessionSource)))
                builder.Add(setting);

            foreach (var note in session.Notes) builder.Note("Session: " + note);

            // The game names are compared ignoring case. A session with no recorded game raises no
            // note.
            if (session.Game is { } recordedGame && !string.Equals(recordedGame, info.Key, StringComparison.OrdinalIgnoreCase))
                builder.Note($"The session was recorded in {recordedGame}, not {info.Key}.");
        }

        // The games run under a launcher, and the launcher is not what gives the field its strength
        // - so it is left out of the list.
        var programs = inputs.Processes
            .Where(r => r.Category is not null && r.Note is not null && r.Category != "launcher")
            .Select(r => new RunningProgram(r.Name, r.Category!, r.Note!))
            .DistinctBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The build id comes only from the launcher, so with an override alone it is null.
        var gameRef = new GameRef(info.Key, info.DisplayName,
            appFound?.BuildId,
            installPath is null ? null : builder.Redact(installPath));

        return builder.Build(inputs.ToolVersion, inputs.Now, gameRef, programs);
    }
}
