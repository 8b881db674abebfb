namespace FfbDoctor.Core.Telemetry;

/// <summary>One named block, sampled and summarized.</summary>
public sealed record ShmQuickLook(
    string Mapping,
    string? Game,
    int ViewSize,
    int Samples,
    long Polls,
    double DurationSeconds,
    double ChangesPerSecond,
    bool AllZero,
    Dictionary<string, object>? Fields,
    List<string>? Notes);
