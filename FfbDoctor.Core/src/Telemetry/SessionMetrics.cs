/*
 * Carries the summary of one recorded session, combining identity, timings and the accumulator's
 * force and clipping figures.
 */
namespace FfbDoctor.Core.Telemetry;

public sealed record SessionMetrics(
    string Game,
    string Car,
    string Track,
    double RecordedSeconds,
    double DrivingSeconds,
    int Samples,
    double ClippingPct,
    double Peak,
    IReadOnlyList<double> Histogram,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// These default to empty lists and false when left unset.
    /// </summary>
    public IReadOnlyList<SpeedBandMetrics> SpeedBands { get; init; } = [];
    public IReadOnlyList<double> PerMinute { get; init; } = [];
    public IReadOnlyList<double> ForceDistribution { get; init; } = [];
    public bool OffsetsConfirmed { get; init; }
}
