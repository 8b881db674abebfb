using System.Globalization;
using FfbDoctor.Core.Snapshot;
using FfbDoctor.Core.Telemetry;

namespace FfbDoctor.Bridge.Sessions;

/// <summary>Picks out the gains a session wants recommended.</summary>
/// <remarks>Pure -- no game, no device -- so it is tested.</remarks>
public static class SessionGains
{
    /// <summary>The tunable gain of each game that has one, by game id.</summary>
    public static IReadOnlyDictionary<string, string> GameGain { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ac1"] = "ac1.ffb_gain",
        ["acrally"] = "acrally.ini.overallmultiplier",
    };

    /// <summary>
    /// The settings worth showing, in order: the games' own gains, then Moza's two device gains.
    /// </summary>
    public static IReadOnlyList<string> Shown { get; } = ["ac1.ffb_gain", "ac1.per_car_gain", "acrally.ini.overallmultiplier", "moza.game_ffb_intensity", "moza.max_torque"];

    /// <summary>The settings of a snapshot to show, in the order given -- the live game's first, then Moza's.</summary>
    /// <remarks>Where the same id appears more than once, the first one wins.</remarks>
    public static IReadOnlyList<Setting> Pick(string? game, IEnumerable<Setting> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // With a null game the prefix is just ".", which no id in Shown starts with, so only Moza
        // settings remain.
        var byId = settings
          .Where(s => s.Id.StartsWith(game + ".", StringComparison.Ordinal) || s.Id.StartsWith("moza.", StringComparison.Ordinal))
          .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Order follows Shown, not the snapshot; ids outside Shown are dropped.
        return [.. Shown.Where(byId.ContainsKey).Select(id => byId[id])];
    }

    /// <summary>
    /// The advice for this session's own number: the factor to apply to the game's gain and what
    /// to set it to. Null when there is no advice; where the game does not expose its own gain, the
    /// suggestion points at the game's menu and carries no value.
    /// </summary>
    /// <param name="advice">Null when the user has not read the wheel, or reading it failed.</param>
    /// <param name="gains"><see cref="Pick"/>'s result: where a game's own gain is absent, there is nothing to set one on.</param>
    public static GainSuggestion? Suggest(string? game, GainAdvice? advice, IReadOnlyList<Setting> gains)
    {
        ArgumentNullException.ThrowIfNull(gains);
        if (advice is null)
        {
            return null;
        }

        var own = game is not null && GameGain.TryGetValue(game, out var id) ? gains.FirstOrDefault(s => s.Id == id) : null;
        // A zero or negative gain cannot be scaled into a useful value, so it is handled like a
        // game with no gain of its own.
        if (own?.Number is not { } number || number <= 0)
        {
            return new(SettingId: null, Name: "FFB gain in the game's menu", Current: null,
              advice.Factor, Suggested: null, advice.TargetClippingPct, advice.Note);
        }

        // For example a 80 % gain with factor 0.85 gives "68 %".
        return new(own.Id, own.Name, own.Display, advice.Factor, Format(number * advice.Factor, own.Unit),
          advice.TargetClippingPct, advice.Note);
    }

    /// <summary>The bare number, all that varies: percentages to whole points, anything else to two decimals.</summary>
    /// <param name="unit">Appended after a space; null for none.</param>
    public static string Format(double value, string? unit) =>
        (unit == "%" ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
        : Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture)) + (unit is null ? "" : " " + unit);
}
