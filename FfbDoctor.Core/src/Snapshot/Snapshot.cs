using System.Text.Json;
using System.Text.Json.Serialization;

namespace FfbDoctor.Core.Snapshot;

/// <summary>Everything FFB Doctor could read about field strength for one game, at one moment.</summary>
public sealed record SettingsSnapshot
{
    /// <summary>
    /// Bumped when the saved shape changes; a snapshot read back keeps the number it was written
    /// with.
    /// </summary>
    public const int CurrentSchema = 1;

    public int Schema { get; init; } = CurrentSchema;
    public required string ToolVersion { get; init; }
    public required DateTimeOffset TakenAt { get; init; }
    public required GameRef Game { get; init; }

    /// <summary>The wheel attached, in game or nothing.</summary>
    public string? Base { get; init; }
    public bool? BaseConnected { get; init; }

    /// <summary>The preset Pit House applies to this game. Null when none, or unknown.</summary>
    public PitHousePresetInfo? PitHousePreset { get; init; }

    /// <summary>The chain, in the order a person reads it: the layer that wins first.</summary>
    public IReadOnlyList<Setting> Settings { get; init; } = Array.Empty<Setting>();

    /// <summary>What should be in the chain and is missing, said by name, with the reason.</summary>
    public IReadOnlyList<NotRead> NotRead { get; init; } = Array.Empty<NotRead>();

    /// <summary>Programs that touch the wheel or the game. Name only - no paths or users.</summary>
    public IReadOnlyList<RunningProgram> Programs { get; init; } = Array.Empty<RunningProgram>();

    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Ids match exactly, case and all. With a repeated id the first in chain order wins, though
    /// the builder keeps ids unique.
    /// </summary>
    public Setting? Get(string id)
        => Settings.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.Ordinal));

    public string ToJson() => JsonSerializer.Serialize(this, SnapshotJson.Options);

    /// <summary>
    /// A JSON "null" deserializes to null, so it is turned into an error instead of a null
    /// snapshot.
    /// </summary>
    public static SettingsSnapshot FromJson(string json)
        => JsonSerializer.Deserialize<SettingsSnapshot>(json, SnapshotJson.Options)
           ?? throw new JsonException("Empty snapshot.");
}

public static class SnapshotJson
{
    /// <summary>
    /// Shared by writing and reading, so a saved snapshot reads back with the same names. Nulls are
    /// left out of the file, and enums are written as camel-case names, not numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
