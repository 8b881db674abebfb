/*
 * Returns the wording for a setting by checking three sources in turn. First comes an exact match
 * on the setting's Id in a fixed table. Then comes one shared line for every Id under the
 * "acrally.ini." prefix. Last comes the setting's own Note. The table is built once and only read
 * afterwards, so callers need no setup and no particular order of calls.
 */
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Bridge;

/// <summary>The one place every setting's wording comes from.
///
/// Plain words are not a detector, but a setting someone has to translate by
/// hand is one the next engine writes into the way the base does. The dialog
/// asks here, and falls back to the engine's own note; the note is where the
/// register texts and their citations live, untouched.</summary>
public static class SettingText
{
    /// <summary>
    /// Keys must match the Id exactly, since the comparer is ordinal: "AC1.ffb_gain" would miss
    /// "ac1.ffb_gain". Because the initializer uses indexer assignment, a repeated key would
    /// silently replace the earlier text rather than throw. Two keys may share the same text, as
    /// the road-sensitivity entries do.
    /// </summary>
    private static readonly Dictionary<string, string> Lines = new(StringComparer.Ordinal)
    {
        // AC1.
        ["ac1.input_method"] = "How AC reads your controls: a wheel, a gamepad or the keyboard.",
        ["ac1.ffb_gain"] = "Scales every force AC sends.",
        ["ac1.ffb_filter"] = "Smooths the force signal; higher hides shocks and detail alike.",
        ["ac1.steer_lock"] = "How many degrees AC spreads over the full turn of your wheel.",
        ["ac1.min_force"] = "Adds a fixed amount to every force so small ones get through.",
        ["ac1.center_boost_gain"] = "Boosts forces near the centre.",
        ["ac1.center_boost_range"] = "How far from the centre the centre boost reaches.",
        ["ac1.effect_kerbs"] = "Canned vibration on kerbs, added on top of the physics.",
        ["ac1.effect_road"] = "Canned road texture, added on top of the physics.",
        ["ac1.effect_slips"] = "Canned vibration when the tyres slip.",
        ["ac1.effect_abs"] = "Canned vibration when ABS works.",
        ["ac1.enhanced_understeer"] = "Lightens the wheel when the front tyres slide.",
        ["ac1.ffb_skip_steps"] = "Physics steps skipped between FFB updates (written by Content Manager).",
        ["ac1.system_ffb_skip_steps"] = "Physics steps skipped between FFB updates (AC's own default).",
        ["ac1.per_car_gain"] = "A gain per car that multiplies the overall FFB gain.",
        ["ac1.kunos_gyro"] = "AC's own speed-based damping.",
        ["ac1.damper_gain"] = "Strength of the DirectInput damper AC sends.",
        ["ac1.damper_min_level"] = "Damper AC keeps on at every speed.",
        ["ac1.low_speed_ff_speed"] = "Below this speed AC reduces the force.",
        ["ac1.low_speed_ff_min"] = "The least force AC keeps at low speed.",
        ["ac1.steer_device"] = "The device AC steers with.",
        ["ac1.post_enabled"] = "Whether AC reshapes its whole output with a LUT or gamma.",
        ["ac1.post_type"] = "LUT (a curve from a file) or GAMMA (a single exponent).",
        ["ac1.post_gamma"] = "The exponent used when post-processing is set to GAMMA.",
        ["ac1.post_lut"] = "The curve file used when post-processing is set to LUT.",
        ["ac1.csp_version"] = "Custom Shaders Patch, which adds its own FFB stage.",
        ["ac1.csp.basic.enabled"] = "Master switch for every CSP FFB tweak.",
        ["ac1.csp.postprocessing.range_compression"] = "Compresses the force range so small forces are easier to feel; a curve of its own.",
        ["ac1.csp.postprocessing.clean_ffb"] = "Removes extra post-processing from cars with custom physics.",
        ["ac1.csp.postprocessing.dirt_vibration"] = "Adds vibration on dirt.",
        ["ac1.csp.gyro2.enabled"] = "CSP's physically accurate gyro, meant to replace AC's own.",
        ["ac1.csp.custom_soft_lock.enabled"] = "CSP's soft lock at the end of the steering range.",
        ["ac1.csp.real_feel.enabled"] = "Sends real steering torque on cars that support it (direct drive only).",

        // Pit House.
        ["moza.preset"] = "The Pit House preset whose values the base is using.",
        ["moza.preset_matches_game"] = "Whether that preset is the one Pit House keeps for this game.",
        ["moza.game_ffb_intensity"] = "Multiplies the force the game sends before the base adds its own effects.",
        ["moza.game_ffb_filter"] = "Pit House's filter on the game's force.",
        ["moza.ffb_reversal"] = "Turns the force direction around.",
        ["moza.game_steering_angle"] = "The steering range the base reports to the game.",
        ["moza.game_spring_gain"] = "Scales spring effects the game sends.",
        ["moza.game_damper_gain"] = "Scales damper effects the game sends.",
        ["moza.game_friction_gain"] = "Scales friction effects the game sends.",
        ["moza.game_inertia_gain"] = "Scales inertia effects the game sends.",

        // Base settings the engines write.
        ["moza.eq_7_5hz"] = "Equalizer band: boosts or cuts slow, heavy movements.",
        ["moza.eq_13hz"] = "Equalizer band around 13 Hz.",
        ["moza.eq_22_5hz"] = "Equalizer band around 22.5 Hz.",
        ["moza.eq_39hz"] = "Equalizer band around 39 Hz: road and kerb texture.",
        ["moza.eq_55hz"] = "Equalizer band around 55 Hz: fine texture.",
        ["moza.eq_100hz"] = "Equalizer band around 100 Hz: the finest buzz.",
        ["moza.road_eq_level"] = "Road sensitivity: a preset that reshapes the road EQ.",
        ["moza.road_eq"] = "The nine road EQ bands Pit House applies.",
        ["moza.road_sensitivity"] = "Road sensitivity: a preset that reshapes the road EQ.",
        ["moza.ffb_curve"] = "Maps the force the base receives to the force it outputs.",
        ["moza.ffb_curve_linear"] = "Whether the FFB curve passes the force through unchanged.",
        ["moza.steering_angle"] = "The base's physical rotation limit.",
        ["moza.max_wheel_speed"] = "Caps how fast the wheel may spin.",
        ["moza.natural_inertia"] = "Simulated rim mass; the usual cure for oscillation.",
        ["moza.inertia_ratio"] = "Rim inertia used by hands-off protection.",
        ["moza.wheel_damper"] = "Resistance that grows with wheel speed, added by the base.",
        ["moza.wheel_friction"] = "Constant resistance added by the base.",
        ["moza.wheel_spring"] = "A centring spring added by the base.",
        ["moza.speed_damping"] = "Extra damping the base adds above a car speed.",
        ["moza.speed_damping_start"] = "The speed where speed-dependent damping starts.",
        ["moza.soft_limit_strength"] = "How hard the base stops the wheel at its rotation limit.",
        ["moza.soft_limit_stiffness"] = "How suddenly the base's end stop builds up.",
        ["moza.soft_limit_game_force"] = "How much game force the base keeps at its end stop.",
        ["moza.hands_off_protection"] = "Stops a runaway wheel when your hands leave the rim.",
        ["moza.hands_off_mode"] = "Which hands-off protection mode is used.",
        ["moza.fx_abs"] = "ABS vibration the base adds from game telemetry.",
        ["moza.fx_engine"] = "Engine vibration the base adds from game telemetry.",
        ["moza.fx_gear_shift"] = "Gear-shift vibration the base adds from game telemetry.",
        ["moza.gear_jolt"] = "A kick the base adds on gear changes.",
        ["moza.max_torque"] = "Hard ceiling on the motor's torque.",

        // Assetto Corsa Evo and Rally.
        ["acevo.hidden_lut"] = "A curve file EVO applies without showing it in the menu.",
        ["acrally.input_ini"] = "FFB multipliers in Input.ini that the menu does not show.",
    };

    /// <summary>The plain-words line for a setting, falling back to the engine's
    /// own note. None of these are a verdict.</summary>
    public static string For(Setting setting)
    {
        // A null setting fails here, before Id is read. A null Id would still throw, from the
        // dictionary lookup on the next line.
        ArgumentNullException.ThrowIfNull(setting);
        // An exact table entry always wins over the prefix rule below. For example,
        // "acrally.input_ini" is answered from the table. It would not reach the prefix check
        // anyway, because it does not start with "acrally.ini.".
        if (Lines.TryGetValue(setting.Id, out var mine))
            return mine;
        // Every Id under this prefix gets the same generic line, because none of them are listed
        // one by one. The check is ordinal and case-sensitive, so an Id such as "ACRALLY.ini.x"
        // falls through to the Note.
        if (setting.Id.StartsWith("acrally.ini.", StringComparison.Ordinal))
            return "A multiplier from Input.ini, on top of the menu.";
        // The result is never null. A setting with no table entry, no matching prefix and a null
        // Note gets an empty string, so callers can display the result without a null check.
        return setting.Note ?? string.Empty;
    }
}
