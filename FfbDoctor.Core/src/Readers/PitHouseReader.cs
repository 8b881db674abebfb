/*
 * Works out which MOZA Pit House preset is in effect on the wheel base for a given game and
 * records it, with that preset's parameters, as setting rows on a SnapshotBuilder. Read loads
 * every .mzpreset under the Motor folder through LoadPreset into a map keyed by preset id. It then
 * reads config.ini to choose the loaded preset from the game's assignment, the auto-load flag and
 * the last-used list, and adds the summary rows and notes. Last, AddPresetSettings turns the
 * preset's deviceParams into rows through the static Known table. The only instance state is the
 * presets folder root; the key tables are static.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using FfbDoctor.Core.Config;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Readers;

/// <summary>
/// Reads what MOZA Pit House has loaded on the base.
///
/// Pit House keeps two things that matter here:
///   * Presets\config.ini - which preset is last loaded, which preset each game should
///     use, and whether Pit House switches presets by itself when a game starts
///     (IsAutoLoadPreset),
///   * Presets\Motor\*.mzpreset - one file per preset. Each is a ZIP holding preset.json
///     with the device parameter values.
///
/// Everything here comes from those files.
/// </summary>
public sealed class PitHouseReader
{
    /// <summary>
    /// Presets folder root; the Motor folder, config.ini and view_cache.json are all resolved under
    /// it.
    /// </summary>
    private readonly string _root;

    public PitHouseReader(string presetsFolder)
    {
        _root = presetsFolder;
    }

    /// <summary>
    /// Throws InvalidDataException when the ZIP has no preset.json; a file that is not a ZIP or
    /// holds malformed JSON throws from ZipFile or JsonDocument. Read catches these per file. A
    /// missing id falls back to the file name without extension, and a missing name falls back to
    /// "(unnamed)".
    /// </summary>
    public static PitHousePreset LoadPreset(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("preset.json")
            ?? throw new InvalidDataException($"{path} has no preset.json.");
        using var stream = entry.Open();
        using var json = JsonDocument.Parse(stream);
        var root = json.RootElement;

        // Ordinal keys, so parameter names must match the Known and Skipped tables exactly, case
        // included. A missing or non-object deviceParams leaves this empty.
        var parameters = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (root.TryGetProperty("deviceParams", out var raw) && raw.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in raw.EnumerateObject())
            {
                // Clone: the document is disposed on return, values must outlive it.
                parameters[p.Name] = p.Value.Clone();
            }
        }

        // The top-level gameId goes first if it is a non-negative int, then the numeric keys of
        // the games object. Non-numeric keys map to -1 and are dropped, as is any id already in
        // the list. Example: gameId 2 with games keys "2", "51" and "x" gives [2, 51].
        var games = new List<int>();
        if (root.TryGetProperty("gameId", out var single)
            && single.ValueKind == JsonValueKind.Number
            && single.TryGetInt32(out var first) && first >= 0)
        {
            games.Add(first);
        }
        if (root.TryGetProperty("games", out var perGame) && perGame.ValueKind == JsonValueKind.Object)
        {
            games.AddRange(perGame.EnumerateObject()
                .Select(p => int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1)
                .Where(id => id >= 0 && !games.Contains(id)));
        }

        // Non-string array items become empty strings, so positions are kept; a missing or
        // non-array devices gives an empty list.
        IReadOnlyList<string> devices = root.TryGetProperty("devices", out var devs)
            && devs.ValueKind == JsonValueKind.Array
                ? devs.EnumerateArray().Select(d => d.ValueKind == JsonValueKind.String ? d.GetString()! : string.Empty).ToList()
                : [];

        // IsOfficial is set only by a JSON true, and LastModified stays null unless it is a
        // string.
        return new PitHousePreset(
            Id: Str(root, "id") ?? Path.GetFileNameWithoutExtension(path),
            Name: Str(root, "name") ?? "(unnamed)",
            IsOfficial: root.TryGetProperty("isOfficial", out var official)
                && official.ValueKind == JsonValueKind.True,
            Devices: devices,
            GameIds: games,
            LastModified: Str(root, "lastModified"),
            Params: parameters,
            Path: path);
    }

    /// <summary>
    /// Each early return records a Missing entry and leaves the builder's PitHousePreset unset;
    /// only a full run adds rows.
    /// </summary>
    public void Read(SnapshotBuilder b, GameId game)
    {
        ArgumentNullException.ThrowIfNull(b);

        var motorFolder = Path.Combine(_root, "Motor");
        if (!Directory.Exists(motorFolder))
        {
            b.Missing(
                "Pit House presets",
                @"No Documents\MOZA Pit House\Presets\Motor folder: Pit House is not installed for this Windows account, or has never saved a preset.",
                _root);
            return;
        }

        // Ids are compared case-insensitively, so config.ini ids match whatever case the preset
        // file uses. If two files share an id, the one enumerated later overwrites the earlier.
        var presets = new Dictionary<string, PitHousePreset>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(motorFolder, "*.mzpreset"))
        {
            // A damaged preset only adds a note and the remaining files still load; exception
            // types outside the filter propagate.
            try
            {
                var preset = LoadPreset(file);
                presets[preset.Id] = preset;
            }
            catch (Exception e) when (e is InvalidDataException or JsonException or IOException)
            {
                b.Note($"Pit House preset {Path.GetFileName(file)} could not be read: {e.Message}");
            }
        }

        // A null result means config.ini could not be loaded, so the loaded preset cannot be known
        // and reading stops here.
        var config = IniFile.TryLoad(Path.Combine(_root, "config.ini"));
        if (config is null)
        {
            b.Missing("Pit House preset in effect",
                @"Presets\config.ini not found, so it is not known which preset the base has loaded.",
                _root);
            return;
        }

        // Every preset config.ini names as last used that is still on disk.
        var recent = config.Keys("LastUsedPreset").Values
            .Select(id => presets.GetValueOrDefault(id))
            .OfType<PitHousePreset>()
            .ToList();

        // Which preset Pit House intends for the game about to run, keyed by device.
        var gameId = GameIds.TryGetValue(game, out var id) ? id : (int?)null;
        // A game with no entry in GameIds gets an empty assignment map, so forThisGame stays null.
        // Example: Acc maps to 2, so the section read is DefaultGamePreset_2, whose keys are
        // device models and whose values are preset ids.
        var assigned = gameId is null
            ? new Dictionary<string, string>()
            : config.Keys($"DefaultGamePreset_{gameId}");
        // Auto-load counts as on only when the Motor value equals "true" in any case; a missing
        // key or any other value means off.
        var autoLoad = string.Equals(config.Get("IsAutoLoadPreset", "Motor"), "true",
            StringComparison.OrdinalIgnoreCase);

        // The base model is the first device key in the game's assignment section, else the first
        // device listed by any recent preset, else null.
        var model = assigned.Keys.FirstOrDefault()
                  ?? recent.SelectMany(p => p.Devices).FirstOrDefault();
        if (model is not null)
        {
            // The ??= keeps any Base name already set on the builder.
            b.Base ??= $"MOZA {model}";
        }

        // Null when there is no model, the section has no entry for it, or the assigned preset id
        // is no longer on disk.
        var forThisGame = model is not null && assigned.TryGetValue(model, out var presetId)
            ? presets.GetValueOrDefault(presetId)
            : null;

        PitHousePreset loaded;
        string note;
        // The game's own preset wins only when auto-load is on. Otherwise the last-used preset is
        // taken: the only one if there is a single one, else the first whose Devices lists the
        // model, else the first. Example: with recent [A (R9), B (R5)] and model R5, B is chosen.
        if (autoLoad && forThisGame is not null)
        {
            loaded = forThisGame;
            note = "Pit House switches to the game's preset when the game starts (auto-load is on).";
        }
        else if (recent.Count > 0)
        {
            loaded = recent.Count == 1
                ? recent[0]
                : recent.FirstOrDefault(p => model is not null && p.Devices.Contains(model)) ?? recent[0];
            // The note explains why the game's assignment was not used: either it has none, or
            // auto-load is off.
            note = autoLoad
                ? "Last preset loaded on the base; this game has no preset of its own in Pit House."
                : "Last preset loaded on the base. Pit House does not switch presets when a game "
                + "starts (auto-load is off), so this one stays in effect for every game.";
        }
        else
        {
            // config.ini exists, but every last-used id it names is missing from the loaded
            // presets.
            b.Missing("Pit House preset in effect",
                "config.ini names no preset that is still in the Presets\\Motor folder.", _root);
            return;
        }

        // The last field is null when the game has no preset of its own.
        b.PitHousePreset = new PitHousePresetInfo(
            loaded.Id, loaded.Name, loaded.IsOfficial, note, forThisGame?.Name);

        // The config path is passed through Redact before being stored as a source. The combined
        // path stands in when config.Path is null.
        var source = b.Redact(config.Path ?? Path.Combine(_root, "config.ini"));
        b.Add(new Setting
        {
            Id = "moza.preset",
            Layer = ChainLayer.BaseInput,
            Name = "Pit House preset in effect",
            Value = loaded.Name,
            Source = new SettingSource(SourceKind.File, source, "LastUsedPreset", "(motor)"),
            Note = note,
        });

        // Whether the preset Pit House would use for this game is the one actually loaded.
        if (forThisGame is not null)
        {
            // Ids compared case-insensitively, the same way as the presets map. Number is 1 or 0
            // so the row can be checked numerically.
            var matches = string.Equals(forThisGame.Id, loaded.Id, StringComparison.OrdinalIgnoreCase);
            b.Add(new Setting
            {
                Id = "moza.preset_matches_game",
                Layer = ChainLayer.BaseInput,
                Name = "Pit House preset is this game's own",
                Value = matches ? "yes" : $"no (this game's preset: {forThisGame.Name})",
                Number = matches ? 1 : 0,
                Source = new SettingSource(SourceKind.File, source, $"DefaultGamePreset_{gameId}", model),
            });
            // The mismatch is also raised as a note so it shows outside the row list.
            if (!matches)
            {
                b.Note($"Pit House's preset for this game is '{forThisGame.Name}', but "
                     + $"'{loaded.Name}' is the one loaded on the base.");
            }
        }

        // Checks view_cache.json, so a pending edit in Pit House is flagged even though the rows
        // below come from the saved file.
        if (EditedSinceSaved(loaded.Id))
        {
            b.Note($"'{loaded.Name}' was changed in Pit House after it was saved, so the base "
                 + "may differ from the preset file.");
        }

        // Runs last, after the summary rows, and only for the preset chosen above.
        AddPresetSettings(b, loaded);
    }

    /// <summary>
    /// Each deviceParams key either becomes a Known row, is consumed by one of the composite rows
    /// below, is Skipped or LED-related, or ends up in the unknown list. The vibration fold further
    /// down depends on the Known loop having added the fx_* rows first.
    /// </summary>
    private static void AddPresetSettings(SnapshotBuilder b, PitHousePreset preset)
    {
        var location = b.Redact(preset.Path);
        SettingSource From(string key) =>
            new(SourceKind.PitHousePreset, location, "deviceParams", key);

        // Collects keys that are in neither Known nor Skipped and not LED-, indicator- or
        // standby-prefixed. It ends up as a single note.
        var unknown = new List<string>();
        foreach (var (key, value) in preset.Params)
        {
            if (Known.TryGetValue(key, out var map))
            {
                // Converts the JSON value into display text plus an optional number; see Read
                // below.
                var (text, number) = Read(value);
                b.Add(new Setting
                {
                    Id = map.Id,
                    Layer = map.Layer,
                    Name = map.Name,
                    Value = text,
                    Number = number,
                    Unit = map.Unit,
                    Source = From(key),
                    Note = map.Note,
                });
            }
            else if (!Skipped.Contains(key)
                     && !key.Contains("Led", StringComparison.Ordinal)
                     && !key.StartsWith("indicator", StringComparison.Ordinal)
                     && !key.StartsWith("standby", StringComparison.Ordinal))
            {
                // roadGainV3_* keys land here first and are removed again only if the nine-band EQ
                // row is built.
                unknown.Add(key);
            }
        }

        // The road-gain EQ is emitted as one row, so its nine bands are consumed here.
        var bands = Enumerable.Range(1, 9)
            .Select(i => preset.Params.TryGetValue($"roadGainV3_{i}", out var v)
                         && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? (int?)n : null)
            .ToList();
        // The row is built only when all nine bands are integers; otherwise the band keys stay
        // listed as unknown. Example: bands 100, 90, 80, 70, 60, 50, 40, 30, 20 give the value
        // "100 90 80 70 60 50 40 30 20".
        if (bands.All(g => g.HasValue))
        {
            // Removes every key with this prefix, including any numbered beyond 9.
            unknown.RemoveAll(k => k.StartsWith("roadGainV3_", StringComparison.Ordinal));
            b.Add(new Setting
            {
                Id = "moza.road_eq",
                Layer = ChainLayer.BaseInput,
                Name = "Road sensitivity EQ (9 bands)",
                Value = string.Join(' ', bands),
                Unit = "%",
                Source = From("roadGainV3_1..9"),
            });
        }

        // A non-string curve value is passed to Decode as null. Rows are added only when Decode
        // returns a curve.
        if (preset.Params.TryGetValue("forceFeedbackMaping", out var curveValue))
        {
            var curve = FfbCurve.Decode(curveValue.ValueKind == JsonValueKind.String ? curveValue.GetString() : null);
            if (curve is not null)
            {
                b.Add(new Setting
                {
                    Id = "moza.ffb_curve",
                    Layer = ChainLayer.BaseInput,
                    Name = "FFB curve",
                    Value = curve.ToString(),
                    Source = From("forceFeedbackMaping"),
                    Note = curve.EndOutput < 100
                        ? $"The curve ends at {curve.EndOutput} % output, which also lowers peak torque."
                        : null,
                });
                // Split out as its own 1/0 row so linearity can be checked without parsing the
                // curve text.
                b.Add(new Setting
                {
                    Id = "moza.ffb_curve_linear",
                    Layer = ChainLayer.BaseInput,
                    Name = "FFB curve is linear",
                    Value = curve.IsLinear ? "yes" : "no",
                    Number = curve.IsLinear ? 1 : 0,
                    Unit = "on/off",
                    Source = From("forceFeedbackMaping"),
                });
            }
        }

        // The vibration amplitude and frequency are separate keys, but the thing a user
        // reasons about is one effect: fold each frequency into its amplitude row.
        var effects = new[]
        {
            ("moza.fx_abs", "absVibrationAmp", "absVibrationFreq"),
            ("moza.fx_engine", "engineVibrationAmp", "engineVibrationFreq"),
            ("moza.fx_gear_shift", "gearShiftVibrationAmp", "gearShiftVibrationFreq"),
        };
        // Looks up the row the Known loop added under this id. With no switch row, or with either
        // the amplitude or frequency key missing, nothing is added.
        foreach (var (id, ampKey, freqKey) in effects)
        {
            var row = b.Settings.FirstOrDefault(s => s.Id == id);
            if (row is not null
                && preset.Params.TryGetValue(ampKey, out var amp)
                && preset.Params.TryGetValue(freqKey, out var freq))
            {
                // Adds a copy of the row whose note is extended with the raw JSON text. Example:
                // amp 50 and freq 40 give "... Strength 50, frequency 40 Hz."
                b.Add(row with { Note = $"{row.Note} Strength {amp}, frequency {freq} Hz." });
            }
        }

        // Sorted with an ordinal comparer, so the note text does not depend on the order keys
        // appear in the file.
        if (unknown.Count > 0)
        {
            b.Note("Pit House preset keys FFB Doctor does not map yet: "
                 + string.Join(", ", unknown.Order(StringComparer.Ordinal)) + ".");
        }
    }

    /// <summary>
    /// view_cache.json is Pit House's own GUI state, it records which presets have been
    /// edited since they were last saved.
    /// </summary>
    private bool EditedSinceSaved(string presetId)
    {
        // A missing view_cache.json or malformed JSON gives false. True only when
        // paramChangedPresets is an object with a property named after the id, compared
        // case-insensitively.
        var cache = Path.Combine(_root, "view_cache.json");
        if (!File.Exists(cache)) return false;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(cache));
            return document.RootElement.TryGetProperty("paramChangedPresets", out var changed)
                && changed.ValueKind == JsonValueKind.Object
                && changed.EnumerateObject().Any(p =>
                    string.Equals(p.Name, presetId, StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Numbers keep their raw JSON text next to the double, so 75.0 gives ("75.0", 75). Booleans
    /// give 1 or 0, and strings are parsed through IniFile.ToNumber. Arrays, objects and null keep
    /// their raw text with no number.
    /// </summary>
    private static (string Text, double? Number) Read(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => (value.GetRawText(), value.GetDouble()),
        JsonValueKind.True => ("true", 1),
        JsonValueKind.False => ("false", 0),
        JsonValueKind.String => (value.GetString() ?? string.Empty, IniFile.ToNumber(value.GetString())),
        _ => (value.GetRawText(), null),
    };

    /// <summary>
    /// Returns null for a missing property or a non-string value, which lets callers fall back with
    /// ??.
    /// </summary>
    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// gameId as Pit House assigns it.
    /// </summary>
    public static IReadOnlyDictionary<GameId, int> GameIds { get; } = new Dictionary<GameId, int>
    {
        [GameId.Ac1] = 1,
        [GameId.Acc] = 2,
        [GameId.AcEvo] = 51,
        [GameId.AcRally] = 56,
    };

    /// <summary>
    /// The Known table's row template: setting id, chain layer, display name, optional unit and an
    /// optional note copied onto the row.
    /// </summary>
    private sealed record Map(string Id, ChainLayer Layer, string Name, string? Unit, string? Note = null);

    /// <summary>
    /// Keys with no row of their own.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "version",
        "equalizerAmp100",
        "roadEqualizerVersion",
        "forceFeedbackMaping",  // decoded into moza.ffb_curve_* below
        "absVibrationAmp", "absVibrationFreq",
        "engineVibrationAmp", "engineVibrationFreq",
        "gearShiftVibrationAmp", "gearShiftVibrationFreq",
    };

    /// <summary>
    /// Pit House keys with a row of their own.
    /// </summary>
    private static readonly Dictionary<string, Map> Known = new(StringComparer.Ordinal)
    {
        // Game FFB block
        ["gameForceFeedbackStrength"] = new("moza.game_ffb_intensity", ChainLayer.BaseInput, "Game FFB intensity", "%"),
        ["gameForceFeedbackFilter"] = new("moza.game_ffb_filter", ChainLayer.BaseInput, "Game FFB filter", null),
        ["gameForceFeedbackReversal"] = new("moza.ffb_reversal", ChainLayer.BaseInput, "FFB reversal", "on/off"),
        ["maximumGameSteeringAngle"] = new("moza.game_steering_angle", ChainLayer.BaseInput, "Game steering angle", "deg"),
        ["setGameSpringValue"] = new("moza.game_spring_gain", ChainLayer.BaseInput, "Game spring gain", "%"),
        ["setGameDampingValue"] = new("moza.game_damper_gain", ChainLayer.BaseInput, "Game damper gain", "%"),
        ["setGameFrictionValue"] = new("moza.game_friction_gain", ChainLayer.BaseInput, "Game friction gain", "%"),
        ["setGameInertiaValue"] = new("moza.game_inertia_gain", ChainLayer.BaseInput, "Game inertia gain", "%"),

        // Road sensitivity block
        ["equalizerGain1"] = new("moza.eq_7_5hz", ChainLayer.BaseInput, "EQ 7.5 Hz", "%"),
        ["equalizerGain2"] = new("moza.eq_13hz", ChainLayer.BaseInput, "EQ 13 Hz", "%"),
        ["equalizerGain3"] = new("moza.eq_22_5hz", ChainLayer.BaseInput, "EQ 22.5 Hz", "%"),
        ["equalizerGain4"] = new("moza.eq_39hz", ChainLayer.BaseInput, "EQ 39 Hz", "%"),
        ["equalizerGain5"] = new("moza.eq_55hz", ChainLayer.BaseInput, "EQ 55 Hz", "%"),
        ["equalizerGain6"] = new("moza.eq_100hz", ChainLayer.BaseInput, "EQ 100 Hz", "%"),
        ["roadEqLevel"] = new("moza.road_eq_level", ChainLayer.BaseInput, "Road sensitivity level", null),

        // Effects block
        ["maximumSteeringAngle"] = new("moza.steering_angle", ChainLayer.BaseEffects, "Maximum steering angle", "deg"),
        ["maximumSteeringSpeed"] = new("moza.max_wheel_speed", ChainLayer.BaseEffects, "Maximum wheel speed", "%"),
        ["naturalInertiaV2"] = new("moza.natural_inertia", ChainLayer.BaseEffects, "Natural inertia", "%"),
        ["mechanicalDamper"] = new("moza.wheel_damper", ChainLayer.BaseEffects, "Wheel damper", "%"),
        ["mechanicalFriction"] = new("moza.wheel_friction", ChainLayer.BaseEffects, "Wheel friction", "%"),
        ["mechanicalSpringStrength"] = new("moza.wheel_spring", ChainLayer.BaseEffects, "Wheel spring", "%"),
        ["speedDependentDamping"] = new("moza.speed_damping", ChainLayer.BaseEffects, "Speed-dependent damping", "%"),
        ["initialSpeedDependentDamping"] = new("moza.speed_damping_start", ChainLayer.BaseEffects, "Speed-dependent damping start point", null),
        ["softLimitStrength"] = new("moza.soft_limit_strength", ChainLayer.BaseEffects, "Soft limit strength", null),
        ["softLimitStiffness"] = new("moza.soft_limit_stiffness", ChainLayer.BaseEffects, "Soft limit stiffness", null),
        ["softLimitGameForceStrength"] = new("moza.soft_limit_game_force", ChainLayer.BaseEffects, "Soft limit: keep game FFB", null),
        ["safeDrivingEnabled"] = new("moza.hands_off_protection", ChainLayer.BaseEffects, "Hands-off protection", "on/off"),
        ["safeDrivingMode"] = new("moza.hands_off_mode", ChainLayer.BaseEffects, "Hands-off protection mode", null),

        // Base vibration, driven by game telemetry on top of the game's own FFB.
        ["absVibrationSwitch"] = new("moza.fx_abs", ChainLayer.BaseEffects, "Base ABS vibration", "on/off",
            "Pit House adds this from game telemetry, on top of the game's own FFB."),
        ["engineVibrationSwitch"] = new("moza.fx_engine", ChainLayer.BaseEffects, "Base engine vibration", "on/off",
            "Pit House adds this from game telemetry, on top of the game's own FFB."),
        ["gearShiftVibrationSwitch"] = new("moza.fx_gear_shift", ChainLayer.BaseEffects, "Base gear-shift vibration", "on/off",
            "Pit House adds this from game telemetry, on top of the game's own FFB."),
        ["gearJoltLevel"] = new("moza.gear_jolt", ChainLayer.BaseEffects, "Gear jolt level", null),

        // Motor block
        ["maximumTorque"] = new("moza.max_torque", ChainLayer.Motor, "Maximum torque output", "%"),
    };
}
