using System.Text.Json;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Readers;

/// <summary>
/// Turns the MOZA SDK's live answers from the base into the FFB settables they confirm, so the
/// report shows what the wheelbase is set to now instead of only what its software is configured to.
/// </summary>
public static class MozaSdkReader
{
    /// <summary>The SDK method to where each result belongs in the chain.</summary>
    private static readonly Dictionary<string, Map> Getters = new(StringComparer.Ordinal)
    {
        ["getMotorFfbStrength"] = new("moza.game_ffb_intensity", ChainLayer.BaseInput, "Game FFB intensity", "%"),
        ["getMotorRoadSensitivity"] = new("moza.road_sensitivity", ChainLayer.BaseInput, "Road sensitivity", null),
        ["getMotorFfbReverse"] = new("moza.ffb_reversal", ChainLayer.BaseInput, "FFB reversal", "on/off"),

        ["getMotorLimitWheelSpeed"] = new("moza.max_wheel_speed", ChainLayer.BaseEffects, "Maximum wheel speed", "%"),
        ["getMotorNaturalDamper"] = new("moza.wheel_damper", ChainLayer.BaseEffects, "Wheel damper", "%"),
        ["getMotorNaturalFriction"] = new("moza.wheel_friction", ChainLayer.BaseEffects, "Wheel friction", "%"),
        ["getMotorNaturalInertia"] = new("moza.natural_inertia", ChainLayer.BaseEffects, "Natural inertia", "%"),
        ["getMotorNaturalInertiaRatio"] = new("moza.inertia_ratio", ChainLayer.BaseEffects, "Steering wheel inertia ratio", null),
        ["getMotorSpringStrength"] = new("moza.wheel_spring", ChainLayer.BaseEffects, "Wheel spring", "%"),
        ["getMotorSpeedDamping"] = new("moza.speed_damping", ChainLayer.BaseEffects, "Speed-dependent damping", "%"),
        ["getMotorSpeedDampingStartPoint"] = new("moza.speed_damping_start", ChainLayer.BaseEffects, "Speed-dependent damping start point", null),
        ["getMotorHandsOffProtection"] = new("moza.hands_off_protection", ChainLayer.BaseEffects, "Hands-off protection", "on/off"),

        ["getMotorPeakTorque"] = new("moza.max_torque", ChainLayer.Motor, "Maximum torque output", "%"),
    };

    /// <summary>The getters the table above maps, for the dumper to ask.</summary>
    internal static IEnumerable<string> Methods => Getters.Keys;

    /// <summary>The six-band equaliser, each band's own amplitude property.</summary>
    private static readonly Dictionary<string, (string Id, string Name)> EqBands = new(StringComparer.Ordinal)
    {
        ["EqualizerAmp7_5"] = ("moza.eq_7_5hz", "EQ 7.5 Hz"),
        ["EqualizerAmp13"] = ("moza.eq_13hz", "EQ 13 Hz"),
        ["EqualizerAmp22_5"] = ("moza.eq_22_5hz", "EQ 22.5 Hz"),
        ["EqualizerAmp39"] = ("moza.eq_39hz", "EQ 39 Hz"),
        ["EqualizerAmp55"] = ("moza.eq_55hz", "EQ 55 Hz"),
        ["EqualizerAmp100"] = ("moza.eq_100hz", "EQ 100 Hz"),
    };

    /// <summary>
    /// True when the SDK reached the base.
    /// </summary>
    /// <remarks>
    /// A switched-off wheelbase still gets enumerated, so "the device answered" is not enough: it
    /// answers with zeroes for every value and no error at all, and stamping those as live settings
    /// would be the reader inventing a confident answer from a base that never spoke. The wheel's
    /// steering angle can never genuinely be zero, so zero is what a base with nothing behind it
    /// returns. Its absence is stated on its own row instead.
    /// </remarks>
    public static bool BaseAnswered(MozaSdkDumpResult dump)
    {
        ArgumentNullException.ThrowIfNull(dump);

        // Only the steering-angle getter decides liveness. With no such entry, a non-object value,
        // or a missing or non-integer limitAngle, the base counts as not answering.
        var first = dump.Values.FirstOrDefault(v => v.Method == "getMotorLimitAngle");
        if (first is not null)
        {
            // Dump values may arrive as a JsonElement or as any other object, so both shapes are
            // normalised before being inspected.
            var value = ToElement(first.Value);
            if (value.ValueKind == JsonValueKind.Object
                && value.TryGetProperty("limitAngle", out var deg)
                && deg.ValueKind == JsonValueKind.Number && deg.TryGetInt32(out var angle))
            {
                // Zero or a negative angle reads as a base that never spoke, per the rule above;
                // any positive whole number of degrees counts as live.
                return angle > 0;
            }
        }
        return false;
    }

    public static void Read(SnapshotBuilder b, MozaSdkDumpResult? dump, string? whyNoDump)
    {
        ArgumentNullException.ThrowIfNull(b);

        // A null dump means the SDK never ran, which differs from a base that stayed silent; the
        // caller's reason is used when one is given.
        if (dump is null)
        {
            b.Missing("Wheelbase, live", whyNoDump ?? "The MOZA SDK was not run.");
            return;
        }

        // When the base is silent, no live rows are added at all, so zero values never appear
        // beside real preset values as though they were read.
        if (!BaseAnswered(dump))
        {
            // The plugin loaded and the SDK spoke; the wheelbase in front of it did not.
            b.BaseConnected = false;
            b.Missing(
                "Wheelbase, live",
                "The MOZA SDK answered but every value was 0 (steering angle 0 deg): the base is off "
                + "or not connected. The Pit House preset's values are shown instead; switch the base "
                + "on to read it live.");
            return;
        }

        b.BaseConnected = true;
        // Only results whose error field is exactly "NORMAL" are used; a failed getter yields no
        // row rather than a guessed value.
        foreach (var value in dump.Values.Where(v => v.Error == "NORMAL"))
        {
            var json = ToElement(value.Value);

            // The angle is an object holding two properties, so it is handled before the Getters
            // lookup, which only accepts plain numbers.
            if (value.Method == "getMotorLimitAngle" && json.ValueKind == JsonValueKind.Object)
            {
                // The steering angle spans two settables, so it takes two rows.
                AddNumber(b, json, "limitAngle", "moza.steering_angle", ChainLayer.BaseEffects, "Maximum steering angle", "deg", value.Method);
                AddNumber(b, json, "gameMaxAngle", "moza.game_steering_angle", ChainLayer.BaseInput, "Game steering angle", "deg", value.Method);
                // If either property is missing or not numeric, only that row is skipped; the
                // other can still be added.
                continue;
            }

            // The equaliser returns one object with a property per band, and each band becomes its
            // own row.
            if (value.Method == "getMotorEqualizerAmp" && json.ValueKind == JsonValueKind.Object)
            {
                foreach (var band in json.EnumerateObject())
                {
                    // Unknown band names and non-numeric amplitudes are skipped, so a band the
                    // table does not list never gets an invented id.
                    if (!EqBands.TryGetValue(band.Name, out var meta)
                        || band.Value.ValueKind != JsonValueKind.Number || !band.Value.TryGetDouble(out var amplitude))
                    {
                        continue;
                    }

                    b.Add(new Setting
                    {
                        Id = meta.Id,
                        Layer = ChainLayer.BaseInput,
                        Name = meta.Name,
                        Value = band.Value.GetRawText(),
                        Number = amplitude,
                        Unit = "%",
                        Source = new SettingSource(SourceKind.Sdk, "MOZA SDK (live from the base)", value.Method, band.Name),
                    });
                }
                continue;
            }

            // Getters missing from the table, or returning something other than a bare number, add
            // no row.
            if (Getters.TryGetValue(value.Method, out var map) && json.ValueKind == JsonValueKind.Number && json.TryGetDouble(out var number))
            {
                b.Add(new Setting
                {
                    Id = map.Id,
                    Layer = map.Layer,
                    Name = map.Name,
                    Value = json.GetRawText(),
                    Number = number,
                    Unit = map.Unit,
                    Source = new SettingSource(SourceKind.Sdk, "MOZA SDK (live from the base)", null, value.Method),
                });
            }
        }

        // Devices, and the wheelbase named precisely: the SDK names the base itself.
        foreach (var (id, name) in dump.Devices)
        {
            // If several devices report as the wheelbase, the last one with a non-blank name wins.
            if (id == "PRODUCT_WHEELBASE" && !string.IsNullOrWhiteSpace(name))
            {
                b.Base = name;
            }
        }
    }

    private static void AddNumber(SnapshotBuilder b, JsonElement obj, string property, string id, ChainLayer layer, string name, string? unit, string getter)
    {
        if (obj.TryGetProperty(property, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var number))
        {
            b.Add(new Setting
            {
                Id = id,
                Layer = layer,
                Name = name,
                Value = el.GetRawText(),
                Number = number,
                Unit = unit,
                Source = new SettingSource(SourceKind.Sdk, "MOZA SDK (live from the base)", getter, property),
            });
        }
    }

    /// <summary>
    /// A null or non-JSON value is serialised first, so later ValueKind checks see its JSON shape.
    /// </summary>
    private static JsonElement ToElement(object? value) =>
        value switch
        {
            JsonElement el => el,
            _ => JsonSerializer.SerializeToElement(value),
        };

    private sealed record Map(string Id, ChainLayer Layer, string Name, string? Unit);
}
