using System.Globalization;
using System.Text.Json.Serialization;

namespace FfbDoctor.Core.Snapshot;

/// <summary>
/// One setting value the tool read, together with where it came from.
/// (The "生データ + 出所" idea — a report without its source (出所) is what makes users doubt it.)
/// </summary>
public sealed record Setting
{
    public required string Id { get; init; }               // stable key, e.g. "pit.friction"  (matches finding references)
    public required ChainLayer Layer { get; init; }
    public required string Name { get; init; }             // display name, e.g. "摩擦係数" (matches spec sheets)
    public required string Value { get; init; }            // normalized string
    public double? Number { get; init; }                   // numeric projection when applicable
    public string? Unit { get; init; }                     // "%", "d/s", "ms", "on/off", ...
    public required SettingSource Source { get; init; }

    /// <summary>true if the value equals the known factory default for this id.</summary>
    public bool IsDefault { get; init; }

    /// <summary>Free note, usually why the value is read this way (for example "preset JoySpFFBMode=0 is Standard; in-game option name in ja-JP=10°/11°").</summary>
    public string? Note { get; init; }

    /// <summary>
    /// IsOn prefers Number when present, so a Number of 0.5 is on even if Value reads "off";
    /// without a Number only the listed literals count, so "ON" or "enabled" read as off.
    /// </summary>
    [JsonIgnore] // computed
    public bool IsOn => Number is double n ? n != 0 : Value is "1" or "true" or "True" or "on" or "yes";

    /// <summary>
    /// Unit decides the format: "on/off" shows on or off, no unit shows Value as is, otherwise
    /// Number gets at most two decimals in invariant culture, so 12.345 with "ms" shows "12.35 ms".
    /// A unit without a Number falls back to Value.
    /// </summary>
    [JsonIgnore] // computed
    public string Display => Unit switch
    {
        "on/off" => IsOn ? "on" : "off",
        null => Value,
        _ when Number is double n => n.ToString("0.##", CultureInfo.InvariantCulture) + " " + Unit,
        _ => Value
    };
}

/// <summary>A value that was NOT read, with the reason. Explicitly about the red "not read" display: a silent 0 is the worst failure.</summary>
public sealed record NotRead(string What, string Reason, string? Location = null);

/// <summary>
/// ChosenBecause keeps the reason this preset was picked, so the report shows its source.
/// </summary>
public sealed record PitHousePresetInfo(
    string Id, string Name, bool IsOfficial, string ChosenBecause, string GameDefaultName);

/// <summary>A resolved game in this session (for the evidence envelope; one per game when multi-game).</summary>
public sealed record GameRef(string Key, string Name, string? SteamBuild, string InstallFolder);

public sealed record RunningProgram(string Name, string Category, string Note);
