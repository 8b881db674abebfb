using FfbDoctor.Core.Config;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Readers;

/// <summary>
/// AC Rally's wheel settings.
/// </summary>
/// <remarks>
/// <code>%LOCALAPPDATA%\acr\Saved\Config\Windows\Input.ini</code> under
/// <c>[/script/dmengine.dminputsettings]</c>: only the keys present are overrides, and they
/// multiply what the menu shows without the menu showing them.
/// </remarks>
public sealed class AcRallyReader
{
    /// <summary>
    /// The section every AC Rally FFB override lives under: one section, not one per key.
    /// </summary>
    public const string InputSection = "/script/dmengine.dminputsettings";

    /// <summary>
    /// FFB keys with a known label and layer.
    /// </summary>
    /// <remarks>
    /// Anything else in the section is still reported, under its own name with a generic label,
    /// so a key nobody has met yet is never hidden.
    /// </remarks>
    private static readonly Dictionary<string, (string Label, ChainLayer Layer)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OverallMultiplier"] = ("Input.ini overall multiplier", ChainLayer.Game),
        ["SATMultiplier"] = ("Input.ini self-aligning torque multiplier", ChainLayer.Game),
        ["RoadEffectMultiplier"] = ("Input.ini road effect multiplier", ChainLayer.Game),
        ["DamperMultiplier"] = ("Input.ini damper multiplier", ChainLayer.Game),
        ["FrictionMultiplier"] = ("Input.ini friction multiplier", ChainLayer.Game),
        ["Stiffness"] = ("Input.ini stiffness", ChainLayer.Game),
        ["CenterBoost"] = ("Input.ini centre boost", ChainLayer.Post),
        ["CenterBoostGain"] = ("Input.ini centre boost gain", ChainLayer.Post),
        ["MinimumForce"] = ("Input.ini minimum force", ChainLayer.Game),
        ["LowPassFilter"] = ("Input.ini low-pass filter", ChainLayer.Game),
        ["GyroEffectScale"] = ("Input.ini gyro effect scale", ChainLayer.Game),
    };

    private readonly SystemPaths _paths;

    public AcRallyReader(SystemPaths paths)
    {
        _paths = paths;
    }

    public void Read(SnapshotBuilder b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var saved = Path.Combine(_paths.LocalAppData, "acr", "Saved");
        // A missing Saved folder stops everything, including the summary row, since there is
        // nothing to read.
        if (!Directory.Exists(saved))
        {
            b.Missing("AC Rally settings", "No %LOCALAPPDATA%\\acr\\Saved folder: AC Rally has not saved settings on this Windows account yet.", saved);
            return;
        }

        var path = Path.Combine(saved, "Config", "Windows", "Input.ini");
        var ini = IniFile.TryLoad(path);
        // A file that will not load, and a file without the section, both give an empty section,
        // but the summary value below still tells the two apart.
        var section = ini?.Keys(InputSection) ?? new Dictionary<string, string>();
        // The attribute is only read when the file loaded, so a missing file does not throw here.
        var readOnly = ini is not null && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);

        b.Add(new Setting
        {
            Id = "acrally.input_ini",
            Layer = ChainLayer.Game,
            Name = "Input.ini FFB overrides",
            Value = ini is null
                ? "none"
                : section.Count == 0
                    ? "file present, no FFB section"
                    : $"{section.Count} FFB keys{(readOnly ? ", read-only" : string.Empty)}",
            Number = section.Count > 0 ? 1 : 0,
            Source = new SettingSource(SourceKind.File, b.Redact(path), InputSection, "(section)"),
            Note = section.Count > 0 ? "These multiply what the menu shows, and the menu does not show them." : null,
        });

        // Every key in the section gets a row, known or not. Unknown keys fall back to the Game
        // layer with a label built from the key name.
        foreach (var key in section.Keys)
        {
            var (name, layer) = Known.TryGetValue(key, out var known) ? known : ($"Input.ini {key}", ChainLayer.Game);
            b.AddIni(
                ini,
                InputSection,
                key,
                $"acrally.ini.{key.ToLowerInvariant()}",
                layer,
                name);
        }

        // The menu values stay missing even when Input.ini exists, because the overrides only
        // multiply them.
        b.Missing(
            "AC Rally menu FFB settings",
            "The file that holds the menu's FFB values is not identified yet, so they are not shown rather than guessed.",
            saved);
    }
}
