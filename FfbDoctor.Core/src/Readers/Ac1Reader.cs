/*
 * Collects Assetto Corsa force-feedback settings from several INI files into a SnapshotBuilder.
 * Read checks the Documents cfg folder first and stops with a single Missing entry if it is
 * absent. Otherwise it runs the controls, post-processing, per-car gain, install-folder and CSP
 * readers in turn. Each reader loads its own file with IniFile.TryLoad and records a Missing entry
 * or a Note when the file is absent, so one absent file does not stop the rest. Most values go in
 * through b.AddIni with an id, chain layer, label, unit and scale. The CSP reader merges the
 * install folder's defaults with the user's own file.
 */
using FfbDoctor.Core.Config;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Readers;

/// <summary>
/// Reads Assetto Corsa 1 (and Custom Shaders Patch): controls.ini, ff_post_process.ini, user_ff.ini,
/// assetto_corsa.ini in the install folder, and CSP's ffb_tweaks.ini.
/// </summary>
public sealed class Ac1Reader
{
    /// <summary>
    /// Label used as the Missing entry name when only the user's CSP file could be read.
    /// </summary>
    private const string Csp = "CSP FFB Tweaks";

    /// <summary>
    /// Root of the per-user AC folder; the cfg subfolder under it holds every user-side file read
    /// here.
    /// </summary>
    private readonly string _documentsAcFolder;
    /// <summary>
    /// Null when the install folder was not found. Read and ReadCsp test it before touching
    /// install-side files.
    /// </summary>
    private readonly string? _install;

    public Ac1Reader(string documentsAcFolder, string? installFolder)
    {
        _documentsAcFolder = documentsAcFolder;
        _install = installFolder;
    }

    /// <summary>
    /// Everything after the cfg check depends on cfg existing. ReadCsp still runs when the install
    /// folder is absent, because the user's tweaks file sits under cfg.
    /// </summary>
    public void Read(SnapshotBuilder b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var cfg = Path.Combine(_documentsAcFolder, "cfg");
        if (!Directory.Exists(cfg))
        {
            b.Missing(
                "AC1 settings",
                "The Documents\\Assetto Corsa\\cfg folder does not exist: AC has not been started on this Windows account.",
                cfg);
            return;
        }

        ReadControls(b, Path.Combine(cfg, "controls.ini"));
        ReadPostProcess(b, cfg);
        ReadUserFf(b, Path.Combine(cfg, "user_ff.ini"));
        if (_install is not null && Directory.Exists(_install))
        {
            ReadSystem(b, Path.Combine(_install, "system", "cfg", "assetto_corsa.ini"));
        }
        else
        {
            b.Missing("AC1 install folder", "Not found through Steam, so assetto_corsa.ini (Kunos gyro, damper) and CSP's defaults were not read. Pass --ac1 <folder>.");
        }

        ReadCsp(b, cfg);
    }

    private static void ReadControls(SnapshotBuilder b, string path)
    {
        var ini = IniFile.TryLoad(path);
        if (ini is null)
        {
            b.Missing("AC1 controls.ini", "File not found: AC writes it the first time controls are saved.", path);
            return;
        }

        // Each AddIni call maps one section/key to a setting id. Scale 100 goes with the % unit,
        // while the lock, on/off flags and step counts use 1.
        b.AddIni(ini, "HEADER", "INPUT_METHOD", "ac1.input_method", ChainLayer.Game, "Input method");
        b.AddIni(ini, "STEER", "FF_GAIN", "ac1.ffb_gain", ChainLayer.Game, "FFB gain", "%", scale: 100);
        b.AddIni(ini, "STEER", "FILTER_FF", "ac1.ffb_filter", ChainLayer.Game, "FFB filter", "%", scale: 100);
        b.AddIni(ini, "STEER", "LOCK", "ac1.steer_lock", ChainLayer.Game, "Steering lock (wheel rotation)", "deg", scale: 1);

        b.AddIni(ini, "FF_TWEAKS", "MIN_FF", "ac1.min_force", ChainLayer.Game, "Minimum force", "%", scale: 100);
        b.AddIni(ini, "FF_TWEAKS", "CENTER_BOOST_GAIN", "ac1.center_boost_gain", ChainLayer.Post, "Centre boost gain", "%", scale: 100);
        b.AddIni(ini, "FF_TWEAKS", "CENTER_BOOST_RANGE", "ac1.center_boost_range", ChainLayer.Post, "Centre boost range", "%", scale: 100);
        b.AddIni(ini, "FF_ENHANCEMENT", "CURBS", "ac1.effect_kerbs", ChainLayer.Game, "Kerb effects", "%", scale: 100);
        b.AddIni(ini, "FF_ENHANCEMENT", "ROAD", "ac1.effect_road", ChainLayer.Game, "Road effects", "%", scale: 100);
        b.AddIni(ini, "FF_ENHANCEMENT", "SLIPS", "ac1.effect_slips", ChainLayer.Game, "Slip effects", "%", scale: 100);
        b.AddIni(ini, "FF_ENHANCEMENT", "ABS", "ac1.effect_abs", ChainLayer.Game, "ABS effects", "%", scale: 100);
        b.AddIni(ini, "FF_ENHANCEMENT_2", "UNDERSTEER", "ac1.enhanced_understeer", ChainLayer.Game, "Enhanced understeer", "on/off", scale: 1);

        // Passes no unit, so the value is a plain step count.
        b.AddIni(ini, "FF_SKIP_STEPS", "VALUE", "ac1.ffb_skip_steps", ChainLayer.Game, "FFB skip steps (Content Manager)", scale: 1);

        // Which wheel AC will use. [STEER] JOY holds a number that points into [CONTROLLERS].
        var joy = ini.Get("STEER", "JOY");
        // For example, JOY=1 leads to the CON1 key in [CONTROLLERS]. If either key is absent, no
        // steering-device entry is added.
        if (joy is not null)
        {
            var name = ini.Get("CONTROLLERS", "CON" + joy);
            if (name is not null)
            {
                // Built by hand rather than through AddIni, because the value shown comes from the
                // key JOY points at. The source names CONTROLLERS/CONn on the redacted path.
                b.Add(new Setting
                {
                    Id = "ac1.steer_device",
                    Layer = ChainLayer.Dinput,
                    Name = "Steering device",
                    Value = name,
                    Source = new SettingSource(SourceKind.File, b.Redact(path), "CONTROLLERS", "CON" + joy),
                });
            }
        }
    }

    private static void ReadPostProcess(SnapshotBuilder b, string cfg)
    {
        var ini = IniFile.TryLoad(Path.Combine(cfg, "ff_post_process.ini"));
        if (ini is null)
        {
            // An absent file is normal here, so this records a Note rather than a Missing entry.
            b.Note("AC1 has no ff_post_process.ini, so no LUT or gamma post-processing is applied.");
            return;
        }

        b.AddIni(ini, "HEADER", "ENABLED", "ac1.post_enabled", ChainLayer.Post, "FFB post-processing", "on/off");
        b.AddIni(ini, "HEADER", "TYPE", "ac1.post_type", ChainLayer.Post, "Post-processing type (LUT or GAMMA)");
        b.AddIni(ini, "GAMMA", "VALUE", "ac1.post_gamma", ChainLayer.Post, "Post-processing gamma", "x");
        // AddIni returns a bool, and because && short-circuits, the LUT file check runs only when
        // that call returns true and CURVE is non-empty. The file name is resolved relative to the
        // cfg folder.
        if (b.AddIni(ini, "LUT", "CURVE", "ac1.post_lut", ChainLayer.Post, "Post-processing LUT file") &&
            ini.Get("LUT", "CURVE") is { Length: > 0 } lutFile && !File.Exists(Path.Combine(cfg, lutFile)))
        {
            b.Note($"ff_post_process.ini names LUT '{lutFile}', which is not in the cfg folder.");
        }
    }

    private static void ReadUserFf(SnapshotBuilder b, string path)
    {
        var ini = IniFile.TryLoad(path);
        if (ini is null)
        {
            return; // optional file: most users never touch per-car gain
        }

        // Each section is treated as one car. Only cars whose VALUE parses as a number are kept,
        // so a file with no numeric values adds nothing.
        var entries = ini.Sections
            .Select(car => (car, Number: IniFile.ToNumber(ini.Get(car, "VALUE"))))
            .Where(c => c.Number is not null)
            .ToList();
        if (entries.Count == 0)
        {
            return;
        }

        // Shown as a range - "50-120 %" - when it differs by car.
        var overridden = entries.Where(c => Math.Abs(c.Number!.Value - 1.0) > 0.0005).ToList();
        var low = entries.Min(c => c.Number!.Value);
        var high = entries.Max(c => c.Number!.Value);
        // For example, values 0.5 and 1.2 give "50-120 %", while every car at 0.9 gives "90 %".
        // Invariant culture keeps the decimal point a dot.
        var value = low == high
            ? (low * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %"
            : (low * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "-" +
              (high * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %";

        // Number holds the highest per-car gain, as a percentage. The note lists at most eight
        // cars that are not at 100 %, then adds ", ..." if there are more.
        b.Add(new Setting
        {
            Id = "ac1.per_car_gain",
            Layer = ChainLayer.Game,
            Name = "Per-car FFB gain",
            Value = value + " across " + entries.Count + " cars",
            Number = high * 100,
            Unit = "%",
            Source = new SettingSource(SourceKind.File, b.Redact(path), null, "<car>/VALUE"),
            Note = overridden.Count == 0
                ? "Every car is at 100 %."
                : "Not at 100 %: " + string.Join(", ", overridden.Take(8).Select(c => c.car + " " + (c.Number!.Value * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %")) +
                  (overridden.Count > 8 ? ", ..." : string.Empty),
        });
    }

    /// <summary>
    /// Called only when the install folder exists. Its settings come from the system copy of
    /// assetto_corsa.ini, not from the Documents cfg folder.
    /// </summary>
    private static void ReadSystem(SnapshotBuilder b, string path)
    {
        var ini = IniFile.TryLoad(path);
        if (ini is null)
        {
            b.Missing("AC1 assetto_corsa.ini", "File not found in the install folder.", path);
            return;
        }

        b.AddIni(ini, "FF_EXPERIMENTAL", "ENABLE_GYRO", "ac1.kunos_gyro", ChainLayer.Game, "Kunos gyro effect", "on/off", scale: 1);
        b.AddIni(ini, "FF_EXPERIMENTAL", "DAMPER_GAIN", "ac1.damper_gain", ChainLayer.Dinput, "Damper gain", "%", scale: 100);
        b.AddIni(ini, "FF_EXPERIMENTAL", "DAMPER_MIN_LEVEL", "ac1.damper_min_level", ChainLayer.Dinput, "Minimum damper level", "%", scale: 100);

        // In AC's own file these sit under [FORCE_FEEDBACK] and [LOW_SPEED_FF].
        b.AddIni(ini, "FORCE_FEEDBACK", "FF_SKIP_STEPS", "ac1.system_ffb_skip_steps", ChainLayer.Game, "FFB skip steps (assetto_corsa.ini)", scale: 1);
        b.AddIni(ini, "LOW_SPEED_FF", "SPEED_KMH", "ac1.low_speed_ff_speed", ChainLayer.Game, "Low-speed FFB below", "km/h", scale: 1);
        b.AddIni(ini, "LOW_SPEED_FF", "MIN_VALUE", "ac1.low_speed_ff_min", ChainLayer.Game, "Low-speed FFB minimum", "%", scale: 100);
    }

    /// <summary>
    /// CSP defaults live under the install folder in extension\config, and the user's overrides
    /// live under cfg\extension. Both are loaded here so that user values can win.
    /// </summary>
    private void ReadCsp(SnapshotBuilder b, string cfg)
    {
        var installTweaks = _install is null
            ? null
            : Path.Combine(_install, "extension", "config", "ffb_tweaks.ini");
        var installed = installTweaks is null ? null : IniFile.TryLoad(installTweaks);
        var userPath = Path.Combine(cfg, "extension", "ffb_tweaks.ini");
        var user = IniFile.TryLoad(userPath);
        // With no installed defaults, an existing install folder means CSP is absent, which is
        // recorded as a Note. Without an install folder, an existing user file is reported as
        // Missing instead. Reading stops only when neither file loaded.
        if (installed is null)
        {
            if (_install is not null && Directory.Exists(_install))
            {
                b.Note("Custom Shaders Patch is not installed (no extension\\config\\ffb_tweaks.ini), so no CSP FFB layer.");
            }
            else if (user is not null)
            {
                b.Missing(Csp, "CSP's defaults live in the install folder, which was not found; only the user's own choices could be read.", userPath);
            }

            if (installed is null && user is null)
            {
                return;
            }
        }

        // The version entry is added only when the install folder is set and CspVersion finds a
        // SHADERS_PATCH value in data_manifest.ini.
        if (_install is not null &&
            Path.Combine(_install, "extension", "config", "data_manifest.ini") is { } manifestPath &&
            CspVersion(manifestPath) is { } version)
        {
            b.Add(new Setting
            {
                Id = "ac1.csp_version",
                Layer = ChainLayer.Post,
                Name = "Custom Shaders Patch",
                Value = version,
                Source = new SettingSource(SourceKind.File, b.Redact(manifestPath), null, "SHADERS_PATCH"),
            });
        }

        // Keys from both files are merged per section without regard to case, and keys starting
        // with "__" are skipped. A key present in the user file is read from that file and marked
        // as not default. Any other key came from the installed file's key list and is marked as
        // default. For example, GYRO2/STRENGTH becomes id "ac1.csp.gyro2.strength". Keys not in
        // CspNames get a generic "CSP SECTION KEY" label and no unit.
        foreach (var section in CspSections)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            keys.UnionWith(installed?.Keys(section).Keys ?? Array.Empty<string>());
            keys.UnionWith(user?.Keys(section).Keys ?? Array.Empty<string>());
            foreach (var key in keys.Where(k => !k.StartsWith("__", StringComparison.Ordinal)))
            {
                var inUser = user?.Get(section, key) is not null;
                var known = CspNames.TryGetValue(section + "/" + key, out var meta);
                b.AddIni(
                    inUser ? user! : installed!,
                    section,
                    key,
                    "ac1.csp." + section.ToLowerInvariant() + "." + key.ToLowerInvariant(),
                    ChainLayer.Post,
                    known ? meta.name : "CSP " + section + " " + key,
                    known ? meta.unit : null,
                    isDefault: !inUser);
            }
        }

        // The user's value takes priority over the installed one. Only a value that parses exactly
        // to 0 adds the note, so a missing or non-numeric ENABLED adds nothing.
        var enabled = user?.Get("BASIC", "ENABLED") ?? installed?.Get("BASIC", "ENABLED");
        if (IniFile.ToNumber(enabled) is 0)
        {
            b.Note("CSP FFB Tweaks are switched off ([BASIC] ENABLED=0), so none of the CSP FFB settings apply.");
        }
    }

    /// <summary>The SHADERS_PATCH value of the first section in data_manifest.ini that has one.</summary>
    private static string? CspVersion(string manifestPath)
    {
        // Returns null when the manifest is absent. Otherwise it scans the sections in file order
        // and returns the first SHADERS_PATCH value, or null if no section has one.
        var ini = IniFile.TryLoad(manifestPath);
        if (ini is null)
        {
            return null;
        }

        return ini.Sections.Select(s => ini.Get(s, "SHADERS_PATCH")).FirstOrDefault(v => v is not null);
    }

    // Section/key -> (readable name, unit where the value is a measurement).
    private static readonly Dictionary<string, (string name, string? unit)> CspNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BASIC/ENABLED"] = ("CSP FFB Tweaks", "on/off"),
        ["POSTPROCESSING/RANGE_COMPRESSION"] = ("CSP range compression", "x"),
        ["POSTPROCESSING/RANGE_COMPRESSION_ASSIST"] = ("CSP range compression from steer assist", "on/off"),
        ["POSTPROCESSING/GAMMA"] = ("CSP gamma", "x"),
        ["POSTPROCESSING/CLEAN_FFB"] = ("CSP clean FFB", "on/off"),
        ["POSTPROCESSING/DIRT_VIBRATION"] = ("CSP dirt vibration", "x"),
        ["POSTPROCESSING_SCRIPT/ENABLED"] = ("CSP FFB post-processing script", "on/off"),
        ["POSTPROCESSING_SCRIPT/IMPLEMENTATION"] = ("CSP FFB script", null),
        ["GYRO2/ENABLED"] = ("CSP gyro (physically accurate)", "on/off"),
        ["GYRO2/STRENGTH"] = ("CSP gyro strength", "x"),
        ["CUSTOM_SOFT_LOCK/ENABLED"] = ("CSP soft lock", "on/off"),
        ["CUSTOM_SOFT_LOCK/PADDING"] = ("CSP soft lock area", "deg"),
        ["CUSTOM_SOFT_LOCK/DAMPER"] = ("CSP soft lock damper", "x"),
        ["CUSTOM_SOFT_LOCK/FORCE_FACTOR"] = ("CSP soft lock force factor", "x"),
        ["CUSTOM_SOFT_LOCK/SPEED_FACTOR"] = ("CSP soft lock speed factor", "x"),
        ["CUSTOM_SOFT_LOCK/SHIFT_PADDING"] = ("CSP soft lock shift", "x"),
        ["REAL_FEEL/ENABLED"] = ("CSP real feel", "on/off"),
        ["REAL_FEEL/WHEEL_MAX_NM"] = ("CSP real feel wheel peak torque", "Nm"),
        ["REAL_FEEL/ENABLE_FOR_ALL"] = ("CSP real feel for all cars", "on/off"),
        ["TWEAKS/ADAPTIVE_FFB"] = ("CSP adaptive FFB", null),
        ["TWEAKS/AVERAGE_SKIPPED_FFB"] = ("CSP average skipped FFB", "on/off"),
        ["TWEAKS/SKIP_DAMPING_FRAMES"] = ("CSP skip damping frames", null),
    };

    /// <summary>
    /// Only these sections are read by ReadCsp, in this order. Keys in any other section of either
    /// file are ignored.
    /// </summary>
    private static readonly string[] CspSections =
    [
        "BASIC", "POSTPROCESSING", "POSTPROCESSING_SCRIPT", "GYRO2", "CUSTOM_SOFT_LOCK", "REAL_FEEL", "TWEAKS",
    ];
}
