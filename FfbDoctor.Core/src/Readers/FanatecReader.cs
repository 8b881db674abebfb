using System.Globalization;
using System.Text.Json;
using FfbDoctor.Core.Fanatec;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Readers;

/// <summary>
/// Reads the Fanatec App's settings into a snapshot: the answer to "what is
/// <em>Fanatec</em> doing to my force feedback", which is not the same question
/// as "what is the Fanatec Control Panel doing" (Control Panel settings are
/// <c>FanatecControlPanelReader</c>'s). The App has no file, no command line
/// and no log; what it has instead is a local MQTT broker.
/// <para>
/// The reader does not open a socket - that is <see cref="FanatecLiveRead"/>'s
/// job, and keeping the two apart is what lets every value below be tested with
/// a payload <em>typed into</em> a test rather than onto the wire. Field names
/// match the App's JSON model classes by assumption.
/// </para>
/// </summary>
public static class FanatecReader
{
    /// <summary>
    /// Adds what the Fanatec App sent on its local broker to the snapshot: the
    /// base itself, its maximum torque and the tuning menu in use.
    /// </summary>
    public static void Read(SnapshotBuilder b, FanatecLiveRead? live)
    {
        ArgumentNullException.ThrowIfNull(b);
        // No live read means the App was not probed, so nothing is added, not even a gap.
        if (live is null) return;
        if (live.Error is not null)
        {
            // A failed listen is recorded as a single gap, and no message is read.
            b.Missing("Fanatec base settings", live.Error);
            return;
        }

        // One entry per topic, keeping its last message. It feeds only the note below and the
        // dynamic-FFB check, and includes topics whose payload did not parse.
        var messages = live.Messages
            .GroupBy(m => m.Topic, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        b.Note($"Fanatec App: heard {live.Messages.Count} message(s) on its local broker in "
             + $"{live.ListenedFor.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s"
             + (messages.Count == 0
                    ? "."
                    : $" ({string.Join(", ", messages.Keys.Order(StringComparer.Ordinal))})."));

        // Payloads that are not JSON are dropped here. Arrival order is kept, so "last" below
        // still means newest.
        var decoded = live.Messages
            .Select(m => (m.Topic, Payload: Unwrap(m.Payload)))
            .Where(x => x.Payload is not null).ToList();

        // HW_UI_DeviceInfo_GET carries the base's own view of itself - what it
        // is, whether it is talking, whether a Boost Kit is fitted - and
        // HW_UI_MaxTorque_GET the ceiling the base is running at.
        ReadDevice(b, decoded.Select(x => x.Payload!.Value));
        // With no max-torque message, LastOrDefault yields a default JsonElement whose ValueKind
        // is Undefined. ReadMaxTorque returns on that without adding anything.
        ReadMaxTorque(b, decoded.Where(x => x.Topic == "HW_UI_MaxTorque_GET")
                                .Select(x => x.Payload!.Value).LastOrDefault());

        // The App's dynamic FFB controls are a separate feature again (they
        // tune the base <em>while</em> the game runs); named so the report
        // does not present a message nothing reads as an absence.
        if (messages.ContainsKey("HW_UI_DynamicFFB_GET"))
            b.Note("The Fanatec App sent dynamic FFB settings (HW_UI_DynamicFFB_GET); "
                 + "FFB Doctor does not map them yet.");

        // The tuning menu is re-sent whenever it changes; the newest copy is
        // the truth, and only it is worth reading.
        var activeIndex = decoded
            .Select(x => Int(x.Payload!.Value, "UserSetupIndex")).LastOrDefault(i => i is not null);
        var tunings = decoded
            .Where(x => x.Topic == "HW_UI_TuningsSettings_GET")
            .Select(x => x.Payload!.Value).ToList();
        // Only tuning messages count here. Other topics from the App do not stop this gap from
        // being reported.
        if (tunings.Count == 0)
        {
            b.Missing("Fanatec tuning menu",
                "The Fanatec App's service was running, but it sent no tuning values in the "
              + $"{live.ListenedFor.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s "
              + "FFB Doctor listened. It sends nothing without a Fanatec base connected, and may "
              + "only send them while the App window is open or when a value changes: connect the "
              + "base, open the App and run the audit again.");
            return;
        }
        // The newest message that holds tuning values is chosen. If none does, the newest tuning
        // message is passed anyway, so ReadTuning reports it as unrecognised instead of it
        // vanishing.
        ReadTuning(b, tunings.LastOrDefault(HasTuningValues, tunings[^1]), activeIndex);
    }

    /// <summary>
    /// Whether a tuning message holds values to read: one list per menu layout
    /// (StandardTuningSettings, AdvancedTuningSettings), or the values as
    /// top-level fields of the model.
    /// </summary>
    private static bool HasTuningValues(JsonElement model)
        => Array(model, "StandardTuningSettings") is not null
        || Array(model, "AdvancedTuningSettings") is not null
        // The generic shape, for builds whose topic names differ:
        // keys as top-level fields of the model.
        || (model.ValueKind == JsonValueKind.Object
            && (model.TryGetProperty("NDP", out _) || model.TryGetProperty("FFB", out _)));

    private static void ReadTuning(SnapshotBuilder b, JsonElement model, int? activeIndex)
    {
        JsonElement? active = null;
        var how = "tuning menu";
        if (Array(model, "StandardTuningSettings") is not null
            || Array(model, "AdvancedTuningSettings") is not null)
        {
            // SimplifiedMode true is the standard menu; when that list is empty
            // the other menu is read instead.
            var simplified = Bool(model, "SimplifiedMode") ?? false;
            // A missing list counts as empty, so the fallback to the other menu applies to it too.
            var usable = (simplified ? Array(model, "StandardTuningSettings")
                                     : Array(model, "AdvancedTuningSettings"))
                         ?? [];
            if (usable.Count == 0)
            {
                usable = Array(model, simplified ? "AdvancedTuningSettings"
                                                 : "StandardTuningSettings") ?? [];
                // From here on it names the menu the values come from, for the label below.
                simplified = !simplified;
            }
            // A single slot is taken as active without checking activeIndex against its UserIndex.
            if (usable.Count == 1) active = usable[0];
            else if (activeIndex is { } index)
                // The slot in use is the one whose UserIndex the App reports.
                active = usable.Cast<JsonElement?>().FirstOrDefault(
                    e => Int(e!.Value, "UserIndex") == index);
            // Reached with several slots and no activeIndex, or with an activeIndex that matches
            // no slot's UserIndex.
            if (active is null)
            {
                b.Missing("Fanatec tuning slot in use",
                    $"The Fanatec App sent {usable.Count} tuning slots but not which one the "
                  + "base is using.");
                return;
            }
            var menu = simplified ? "standard" : "advanced";
            // An active slot without an integer UserIndex shows as "slot ?".
            how = $"{menu} menu, slot {Int(active.Value, "UserIndex")?.ToString(CultureInfo.InvariantCulture) ?? "?"}";
            var typeId = Str(model, "BaseTypeID");
            if (typeId is not null && typeId.Length > 0) b.Note($"Fanatec App: base type id {typeId}.");
        }
        else if (model.ValueKind == JsonValueKind.Object
                 && (model.TryGetProperty("NDP", out _) || model.TryGetProperty("FFB", out _)))
            active = model;
        if (active is not { } entry)
        {
            b.Missing("Fanatec tuning menu",
                "The Fanatec App sent a tuning message FFB Doctor does not recognise. A capture "
              + "bundle (ffbdoctor capture) records it so the reader can learn it.");
            return;
        }

        // Anchor: the App's own per-value visibility flags say what its page
        // shows, and a value it does not show is not one to report either.
        var mapped = 0;
        // Entries appear in the order of Tuning, not the order of the App's fields.
        foreach (var map in Tuning)
        {
            // Keys that are absent or not numbers are skipped, so a model can map fewer values
            // than Tuning lists.
            if (!entry.TryGetProperty(map.Key, out var value)
                || value.ValueKind != JsonValueKind.Number) continue;
            // Only an explicit false hides a value. A missing or non-boolean visibility flag
            // leaves it reported.
            if (Bool(entry, $"Is{map.Key}Visible") == false) continue;
            var min = Number(entry, $"{map.Key}Min") ?? Number(entry, Capitalised(map.Key) + "Min");
            var max = Number(entry, $"{map.Key}Max") ?? Number(entry, Capitalised(map.Key) + "Max");
            var range = (min, max) is ({ } lo, { } hi)
                ? $" The App gives this value the range {Fmt(lo)}-{Fmt(hi)}."
                : string.Empty;
            b.Add(new Setting
            {
                Id = map.Id,
                Layer = map.Layer,
                Name = map.Name,
                Value = value.GetRawText(),
                Number = value.GetDouble(),
                Source = new SettingSource(SourceKind.FanatecApp,
                    "Fanatec App service, topic HW_UI_TuningsSettings_GET", how, map.Key),
                Note = $"Raw value from the Fanatec App ({map.Does}); how it maps to the base's "
                     + "display is not confirmed yet." + range,
            });
            mapped++;
        }
        // Reached also when every mapped value was hidden by its visibility flag.
        if (mapped == 0)
            b.Missing("Fanatec tuning menu",
                "The Fanatec App's tuning message held none of the values FFB Doctor reads.");
    }

    /// <summary>HW_UI_DeviceInfo_GET, under either wrapper shape: receivers may
    /// expose either DeviceData or top-level fields.</summary>
    private static void ReadDevice(SnapshotBuilder b, IEnumerable<JsonElement> models)
    {
        foreach (var raw in models)
        {
            var device = raw.ValueKind == JsonValueKind.Object
                      && raw.TryGetProperty("DeviceData", out var nested)
                      && nested.ValueKind == JsonValueKind.Object ? nested : raw;
            if (device.ValueKind != JsonValueKind.Object
                || !device.TryGetProperty("IsConnected", out _)) continue;
            var name = Str(device, "DeviceName") ?? Str(device, "Name");
            // Base and BaseConnected are set only while still null, so the earliest message that
            // names them wins over later ones. Boost Kit entries, by contrast, are added once per
            // message that carries the flag.
            if (name is { Length: > 0 } && b.Base is null)
                b.Base = name.StartsWith("Fanatec", StringComparison.OrdinalIgnoreCase)
                    ? name : "Fanatec " + name;
            if (Bool(device, "IsConnected") is { } connected && b.BaseConnected is null)
                b.BaseConnected = connected;
            if (Bool(device, "IsBoostKitConnected") is { } booster)
                b.Add(new Setting
                {
                    Id = "fanatec.boost_kit",
                    Layer = ChainLayer.Motor,
                    Name = "Fanatec Boost Kit fitted",
                    Value = booster ? "yes" : "no",
                    Number = booster ? 1 : 0,
                    Unit = "on/off",
                    Source = new SettingSource(SourceKind.FanatecApp,
                        "Fanatec App service, topic HW_UI_DeviceInfo_GET", null,
                        "IsBoostKitConnected"),
                });
            // The embedded torque is read from the outer payload, not from DeviceData. A
            // HW_UI_MaxTorque_GET message can therefore add a second torque entry.
            if (raw.TryGetProperty("MaxTorqueData", out var embedded)
                && embedded.ValueKind == JsonValueKind.Object)
                ReadMaxTorque(b, embedded);
        }
    }

    /// <summary>HW_UI_MaxTorque_GET: CurrentMaxTorque, and whether high torque
    /// mode is on.</summary>
    private static void ReadMaxTorque(SnapshotBuilder b, JsonElement model)
    {
        // A torque that is absent or not a number adds nothing, and no gap is reported for it.
        if (model.ValueKind != JsonValueKind.Object
            || Number(model, "CurrentMaxTorque") is not { } torque) return;
        b.Add(new Setting
        {
            Id = "fanatec.max_torque",
            Layer = ChainLayer.Motor,
            Name = "Maximum torque (as the Fanatec App reports it)",
            Value = Fmt(torque),
            Number = torque,
            Source = new SettingSource(SourceKind.FanatecApp,
                "Fanatec App service, topic HW_UI_MaxTorque_GET", null, "CurrentMaxTorque"),
            Note = (Bool(model, "IsHighTorqueMode") == true
                    ? "High torque mode is on. "
                    : string.Empty)
                 + "The unit is not confirmed yet.",
        });
    }

    /// <summary>
    /// Some topics nest their model under <c>Message</c>, either as an object
    /// or array or as a JSON <em>string</em>. A nested model is returned in
    /// place of the wrapper; a string that does not parse leaves the wrapper as
    /// is. A payload that is not JSON gives null.
    /// </summary>
    internal static JsonElement? Unwrap(string payload)
    {
        JsonElement root;
        // Clone is required because the document is disposed when the using scope ends. Without
        // it, root would point into a returned buffer. A parse failure returns null, so the caller
        // drops that message.
        try { using var doc = JsonDocument.Parse(payload); root = doc.RootElement.Clone(); }
        catch (JsonException) { return null; }
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("Message", out var message))
        {
            // Any other Message kind, such as a number, null or an unparsable string, leaves the
            // wrapper as the result.
            if (message.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                return message;
            // The inner string is unwrapped recursively, so a string holding a wrapper that itself
            // has Message is opened again. A string that does not parse falls through and returns
            // the outer wrapper.
            if (message.ValueKind == JsonValueKind.String
                && Unwrap(message.GetString()!) is { } inner)
                return inner;
        }
        return root;
    }
    private static List<JsonElement>? Array(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? [.. a.EnumerateArray()] : null;

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static bool? Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    private static double? Number(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    private static int? Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// Turns "NDP" into "Ndp", so the range lookup tries NDPMin and then NdpMin. Keys must be
    /// non-empty; every Tuning key has three letters.
    /// </summary>
    private static string Capitalised(string key) => key[..1] + key[1..].ToLowerInvariant();

    /// <summary>
    /// Up to two decimals, invariant culture: 12.345 becomes "12.35", 20 becomes "20", 0.5 becomes
    /// "0.5".
    /// </summary>
    private static string Fmt(double n) => n.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>App key, snapshot id, its effect layer, the name shown in the
    /// report and a short description of what the value does.</summary>
    private sealed record Map(
        string Key, string Id, ChainLayer Layer, string Name, string Does);

    /// <summary>
    /// The tuning menu's values the reader maps.
    /// </summary>
    private static readonly Map[] Tuning =
    [
        new("SEN", "fanatec.sen", ChainLayer.BaseEffects, "Sensitivity / rotation (SEN)", "steering rotation"),
        new("FFB", "fanatec.ff", ChainLayer.BaseInput, "Force feedback strength (FF)", "overall strength"),
        new("FFS", "fanatec.ffs", ChainLayer.BaseInput, "Force feedback scale (FFS)", "peak or linear scaling"),
        new("NDP", "fanatec.ndp", ChainLayer.BaseEffects, "Natural damper (NDP)", "the base's own damping"),
        new("NFR", "fanatec.nfr", ChainLayer.BaseEffects, "Natural friction (NFR)", "the base's own friction"),
        new("NIN", "fanatec.nin", ChainLayer.BaseEffects, "Natural inertia (NIN)", "the base's own inertia"),
        new("INT", "fanatec.int", ChainLayer.BaseInput, "Interpolation filter (INT)", "smoothing of the game's signal"),
        new("FEI", "fanatec.fei", ChainLayer.BaseInput, "Force effect intensity (FEI)", "smooth versus sharp effects"),
        new("FOR", "fanatec.for", ChainLayer.BaseInput, "Force effect strength (FOR)", "scales the game's DirectInput force"),
        new("SPR", "fanatec.spr", ChainLayer.BaseInput, "Spring effect strength (SPR)", "scales the game's spring effects"),
        new("DPR", "fanatec.dpr", ChainLayer.BaseInput, "Damper effect strength (DPR)", "scales the game's damper effects"),
        new("FUL", "fanatec.ful", ChainLayer.BaseEffects, "FullForce (FUL)", "the base's FullForce vibration layer"),
        new("DRI", "fanatec.dri", ChainLayer.BaseEffects, "Drift mode (DRI)", "the base's drift mode"),
        new("SHO", "fanatec.sho", ChainLayer.BaseEffects, "Wheel vibration (SHO)", "the rim's vibration motors"),
    ];
}
