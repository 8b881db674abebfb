using FfbDoctor.Core.Games;

namespace FfbDoctor.Core.Capture;

/// <summary>One capture invocation. The defaults describe the bug-report preset: no
/// shared-memory sampling (that is ffb-snap's job), a five minute wait, and a MOZA export
/// only when the user has explicitly consented to one.</summary>
public sealed record CaptureOptions
{
    /// <summary>Folder that receives every capture. An override only ever takes effect when
    /// the choice was written to ffb-doctor.config.json, so a zip never lands in a surprising
    /// place.</summary>
    public string OutputDirectory { get; init; } = Directory.GetCurrentDirectory();

    /// <summary>Free text woven into the filename only; the path inside the zip stays fixed so
    /// Doctor's scan over captures/ keeps working. <see cref="FileNamePolicy"/> decides what
    /// is stripped.</summary>
    public string? Label { get; init; }

    /// <summary>Whether to open and sample shared memory. Off by default: the resulting zip is
    /// the same shape ffb-snap produces and Doctor already parses it, so capture does not need
    /// to duplicate that work unless asked.</summary>
    public bool SharedMemory { get; init; }

    /// <summary>How long to sample shared memory when <see cref="SharedMemory"/> is on.</summary>
    public TimeSpan SharedMemoryDuration { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait before taking the snapshot, so the hardware has settled after
    /// it was touched.</summary>
    public TimeSpan Delay { get; init; } = TimeSpan.Zero;

    /// <summary>Sampling interval while <see cref="SharedMemory"/> is on.</summary>
    public int PollIntervalMs { get; init; } = 1;

    /// <summary>Where PitHouse keeps its own exe. Capture refuses to run if this does not
    /// resolve: doctor can open the DLL on its own, but an export needs a process.</summary>
    public string? MozaSdkPath { get; init; }

    /// <summary>Steam library root, forwarded into <see cref="ToolkitConfig.Resolve"/> so a
    /// titles override does not have to assume the default library location.</summary>
    public string? SteamRoot { get; init; }

    /// <summary>`--install` values, already parsed. Empty means use the installation that
    /// declares the SharedConfig feed.</summary>
    public IReadOnlyDictionary<GameId, string> InstallOverrides { get; init; } =
        new Dictionary<GameId, string>();

    /// <summary>`--title-config path [path...]`: extra titles files, in order.</summary>
    public IReadOnlyList<string> ExtraPaths { get; init; } = Array.Empty<string>();
}
