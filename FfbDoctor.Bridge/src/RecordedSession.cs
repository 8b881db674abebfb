namespace FfbDoctor.Bridge;

/// <summary>A gain suggestion carried inside a recorded session.</summary>
public sealed record GainSuggestion(
    string SettingId, string Name, string Current, double Factor,
    string Suggested, double TargetClippingPct, string Note);

/// <summary>A setting's value when the session began.</summary>
public sealed record GainAtStart(string SettingId, string Name, string Value);

/// <summary>
/// A finished recording session, as it appears in session history.
/// </summary>
public sealed record RecordedSession(
    string Id, string Game, string Car, string Track, string StartedAt,
    double DrivingMinutes, double ClippingPct, double Peak,
    IReadOnlyList<double> Histogram,
    IReadOnlyList<SpeedBand> SpeedBands,
    IReadOnlyList<double> PerMinute,
    GainSuggestion Suggestion,
    IReadOnlyList<GainAtStart> GainsAtStart,
    IReadOnlyList<string> Notes);
