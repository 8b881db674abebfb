/*
 * Collects settings, missing-item reports and notes from readers into private lists, then turns
 * them into one immutable snapshot. Readers call Add, AddIni, Missing and Note in any order. A
 * setting whose Id is already present replaces the earlier one, and file locations pass through
 * the redactor before they are stored. Build copies the lists to arrays, so adding entries
 * afterwards leaves a built snapshot unchanged.
 */
using FfbDoctor.Core.Platform;

namespace FfbDoctor.Core.Snapshot;

/// <summary>Collects what the readers find. Built once per snapshot.</summary>
public sealed class SnapshotBuilder
{
    private readonly List<Setting> _settings = new();
    private readonly List<NotRead> _notRead = new();
    private readonly List<string> _notes = new();

    /// <summary>
    /// A null redactor falls back to PathRedactor.None, so Redact never needs a null check.
    /// </summary>
    public SnapshotBuilder(PathRedactor redactor) => Redactor = redactor ?? PathRedactor.None;

    public PathRedactor Redactor { get; }
    public IReadOnlyList<Setting> Settings => _settings;
    public IReadOnlyList<NotRead> NotRead => _notRead;
    public IReadOnlyList<string> Notes => _notes;

    public PitHousePresetInfo? PitHousePreset { get; set; }

    public string? Base { get; set; }
    public bool? BaseConnected { get; set; }

    public string Redact(string path) => Redactor.Redact(path);

    public void Add(Setting setting)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // One field, one readout: a reader that finds the same thing twice replaces it.
        var i = _settings.FindIndex(s => string.Equals(s.Id, setting.Id, StringComparison.Ordinal));
        // Replacing at the same index keeps the entry's original position among settings of its
        // layer.
        if (i >= 0) _settings[i] = setting;
        else _settings.Add(setting);
    }

    public void Missing(string what, string reason, string? location = null)
        => _notRead.Add(new NotRead(what, reason, location is null ? null : Redact(location)));

    public void Note(string text) => _notes.Add(text);

    /// <summary>Record one value read from an ini. Returns false when it was not there.</summary>
    public bool AddIni(Config.IniFile ini, string section, string key, string id, ChainLayer layer,
        string name, string? unit = null, double scale = 1, bool isDefault = false, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(ini);

        var raw = ini.Get(section, key);
        // A missing key adds nothing to NotRead, so the caller decides whether to call Missing.
        if (raw is null) return false;

        // Number is the parsed raw text times scale, so a raw value parsing to 0.75 with scale 100
        // gives 75, while Value keeps the raw string.
        var setting = new Setting
        {
            Id = id,
            Layer = layer,
            Name = name,
            Value = raw,
            Number = Config.IniFile.ToNumber(raw) * scale,
            Unit = unit,
            Source = new SettingSource(SourceKind.File, Redact(ini.Path ?? "?"), section, key),
            IsDefault = isDefault,
            Note = note,
        };
        Add(setting);
        return true;
    }

    /// <summary>
    /// OrderBy is a stable sort, so settings within one layer keep the order in which readers added
    /// them.
    /// </summary>
    public SettingsSnapshot Build(string toolVersion, DateTimeOffset takenAt, GameRef game,
        IReadOnlyList<RunningProgram> programs)
        => new()
        {
            ToolVersion = toolVersion,
            TakenAt = takenAt,
            Game = game,
            Base = Base,
            BaseConnected = BaseConnected,
            PitHousePreset = PitHousePreset,
            Settings = _settings.OrderBy(s => s.Layer).ToArray(),
            NotRead = _notRead.ToArray(),
            Programs = programs,
            Notes = _notes.ToArray(),
        };
}
