namespace FfbDoctor.Core.Snapshot;

/// <summary>A channel through which a setting can reach the wheel.</summary>
public enum SourceKind
{
    PitHouseGlobal,
    PitHouseProfile,

    /// <summary>A per-game Fanatec App setting.</summary>
    FanatecApp,

    /// <summary>A Pit House preset.</summary>
    PitHousePreset,

    /// <summary>A game's own config file.</summary>
    File,

    /// <summary>The MOZA SDK, asked live.</summary>
    Sdk,

    /// <summary>A shared-memory recording of a drive.</summary>
    SharedMemory,

    /// <summary>A drive recorded by FFB Doctor.</summary>
    Session,
}

/// <summary>
/// Where a single setting value came from, so a finding can quote it.
/// </summary>
public sealed record SettingSource(
    SourceKind Kind,
    string Location,
    string? Section,
    string Key)
{
    /// <summary>
    /// Only file sources shorten Location to its file name, and presets show the key alone. For
    /// example, File, "C:\x\config.ini", "FFB", "Gain" gives "config.ini [FFB] Gain".
    /// </summary>
    public override string ToString() => Kind switch
    {
        SourceKind.PitHousePreset => $"Pit House preset {Key}",
        SourceKind.FanatecApp => Section is null
            ? $"Fanatec App {Key}"
            : $"Fanatec App {Section} {Key}",
        SourceKind.File => Section is null
            ? $"{Path.GetFileName(Location)} {Key}"
            : $"{Path.GetFileName(Location)} [{Section}] {Key}",
        _ => Section is null ? $"{Location} {Key}" : $"{Location} {Section}.{Key}",
    };
}
