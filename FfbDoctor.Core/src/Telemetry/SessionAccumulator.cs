/*
 * Turns timestamped force-feedback and speed samples into clipping and force statistics weighted
 * by driving time. Each sample waits as pending until the next one arrives, and is then counted
 * with the gap to it as its weight; Complete counts the last one with the typical step. Without a
 * given step, the first 64 samples are buffered, their median gap becomes the typical step, and
 * the buffer is replayed. Histograms, speed bands, per-minute figures and the recent window all
 * share those weights.
 */
using System.Runtime.CompilerServices;

namespace FfbDoctor.Core.Telemetry;

public sealed class SessionAccumulator
{
    public static IReadOnlyList<double> SpeedBandEdgesKmh { get; } = [0.0, 60.0, 120.0, 180.0];

    public double RecentWindowSeconds { get; init; } = 5.0;

    public const int Bins = 20;
    public const int FineBins = 200;
    public const double MinLastMinuteSeconds = 15.0;

    private const int TypicalFromFirst = 64;

    private readonly double _minSpeedKmh;
    private readonly List<(double T, float Ff, float Speed)> _startBuffer = [];
    private double? _typical;
    private (double T, float Ff, float Speed)? _pending;
    private readonly double[] _histogram = new double[Bins];
    private readonly double[] _fine = new double[FineBins];
    private readonly double[] _bandSeconds = new double[SpeedBandEdgesKmh.Count];
    private readonly double[] _bandClipped = new double[SpeedBandEdgesKmh.Count];
    private readonly List<double> _minuteDriving = [];
    private readonly List<double> _minuteClipped = [];
    private readonly Queue<(double W, double Cl)> _recent = new();
    private double _recentDriving;
    private double _recentClipped;
    private double _clipped;
    private bool _anyForce;

    public SessionAccumulator(double minSpeedKmh = 5.0, double? typicalStepSeconds = null)
    {
        _minSpeedKmh = minSpeedKmh;
        // A missing or non-positive step leaves _typical null, which makes Add buffer samples.
        _typical = typicalStepSeconds is { } v && v > 0 ? v : null;
    }

    public int Samples { get; private set; }
    public double DrivingSeconds { get; private set; }
    public double Peak { get; private set; }
    public double LastForce { get; private set; }
    public double ZeroForceDrivingSeconds { get; private set; }

    public double RecentClippingPct => _recentDriving > 0 ? 100.0 * _recentClipped / _recentDriving : 0;

    public double ClippingPct => DrivingSeconds > 0 ? 100.0 * _clipped / DrivingSeconds : 0;

    public bool AnyForce => _anyForce;

    public long OutOfRangeSamples { get; private set; }

    public void Add(double seconds, float ff, float speedKmh)
    {
        Samples++;
        // Out-of-range samples are only counted here; they still go on, with their magnitude
        // clamped to 1.
        if (!float.IsFinite(ff) || Math.Abs(ff) > 1f)
            OutOfRangeSamples++;
        if (float.IsFinite(ff))
            LastForce = Magnitude(ff);

        if (_typical is null)
        {
            _startBuffer.Add((seconds, ff, speedKmh));
            if (_startBuffer.Count >= TypicalFromFirst)
                FlushStart();
            return;
        }

        Step((seconds, ff, speedKmh));
    }

    public IReadOnlyList<double> Histogram => Shares(_histogram);

    public IReadOnlyList<double> FineDistribution => Shares(_fine, round: false);

    public IReadOnlyList<SpeedBandMetrics> SpeedBands
    {
        get
        {
            var bands = new List<SpeedBandMetrics>();
            // The last band has a null upper edge, so it is open-ended.
            bands.AddRange(SpeedBandEdgesKmh.Select((from, i) => new SpeedBandMetrics(
                from,
                i + 1 < SpeedBandEdgesKmh.Count ? SpeedBandEdgesKmh[i + 1] : null,
                Math.Round(_bandSeconds[i], 1),
                _bandSeconds[i] > 0 ? Math.Round(100.0 * _bandClipped[i] / _bandSeconds[i], 2) : 0.0
            )));
            return bands;
        }
    }

    public IReadOnlyList<double> PerMinute
    {
        get
        {
            var count = _minuteDriving.Count;
            // A trailing minute with under 15 driving seconds is dropped unless it is the only
            // one.
            if (count > 1 && _minuteDriving[^1] < MinLastMinuteSeconds)
                count--;
            List<double> values = [];
            values.AddRange(Enumerable.Range(0, count).Select(i =>
                _minuteDriving[i] > 0 ? Math.Round(100.0 * _minuteClipped[i] / _minuteDriving[i], 2) : 0.0));
            return values;
        }
    }

    public void Complete()
    {
        if (_typical is null)
            FlushStart();
        if (_pending is { } pending)
        {
            // The last sample has no successor, so it takes the typical step; a typical of 0 makes
            // Count skip it.
            Count(pending, _typical ?? 0.0);
            _pending = null;
        }
    }

    private void FlushStart()
    {
        // Upper median of the positive gaps: gaps 0.01, 0.01, 0.02, 0.5 give index 2, so 0.02.
        // With no positive gap, typical is 0, which disables the weight cap.
        var deltas = _startBuffer.Zip(_startBuffer.Skip(1), (a, b) => b.T - a.T).Where(d => d > 0).Order()
            .ToList();
        _typical = deltas.Count > 0 ? deltas[deltas.Count / 2] : 0;
        foreach (var sample in _startBuffer) Step(sample);
        _startBuffer.Clear();
    }

    private void Step((double T, float Ff, float Speed) sample)
    {
        if (_pending is { } pending)
            Count(pending, sample.T - pending.T);
        _pending = sample;
    }

    private void Count((double T, float Ff, float Speed) sample, double weight)
    {
        if (!float.IsFinite(sample.Ff) || !float.IsFinite(sample.Speed) || sample.Speed < _minSpeedKmh)
            return;
        var typical = _typical ?? 0.0;
        // Caps a gap at ten typical steps so a pause in the stream isn't counted as driving; a
        // typical of 0.016 caps it at 0.16 s.
        weight = Math.Min(weight, typical > 0 ? typical * 10.0 : weight);
        if (weight <= 0)
            return;

        var mag = Magnitude(sample.Ff);
        var clipped = mag >= 0.98f ? weight : 0.0;
        // Minutes are counted in driving time, not wall clock, and the bucket is taken before this
        // weight is added.
        var bucket = (int)(DrivingSeconds / 60.0);
        while (_minuteDriving.Count <= bucket)
        {
            _minuteDriving.Add(0);
            _minuteClipped.Add(0);
        }

        _minuteDriving[bucket] += weight;
        _minuteClipped[bucket] += clipped;
        _anyForce |= mag > 0;
        // Holds only the current run of exact-zero force; any non-zero sample resets it.
        ZeroForceDrivingSeconds = sample.Ff == 0 ? ZeroForceDrivingSeconds + weight : 0;
        DrivingSeconds += weight;
        Peak = Math.Max(Peak, mag);
        _clipped += clipped;
        // The clamp puts magnitude 1.0 in the last bin; 0.97 × 20 = 19.4 goes to bin 19.
        _histogram[Math.Min(Bins - 1, (int)(mag * Bins))] += weight;
        _fine[Math.Min(FineBins - 1, (int)(mag * FineBins))] += weight;
        // Walks down to the highest edge not above the speed: 130 km/h lands in band 2, and
        // anything under 60 lands in band 0.
        var band = SpeedBandEdgesKmh.Count - 1;
        while (band > 0 && sample.Speed < SpeedBandEdgesKmh[band]) band--;
        _bandSeconds[band] += weight;
        _bandClipped[band] += clipped;
        _recent.Enqueue((weight, clipped));
        _recentDriving += weight;
        _recentClipped += clipped;
        // Drops the oldest entries while the rest still span the window; with a 5 s window and six
        // 1 s entries, the first is dropped.
        while (_recent.Count > 1 && _recentDriving - _recent.Peek().W >= RecentWindowSeconds)
        {
            var (w, cl) = _recent.Dequeue();
            _recentDriving -= w;
            _recentClipped -= cl;
        }
    }

    private static double Magnitude(float ff) => Math.Min(1.0, Math.Abs(ff));

    private IReadOnlyList<double> Shares(double[] bins, bool round = true)
    {
        var driving = DrivingSeconds;
        List<double> values = [];
        // Each bin's share of driving seconds, rounded to four places unless round is false.
        values.AddRange(bins.Select(b => driving <= 0 ? 0.0 : round ? Math.Round(b / driving, 4) : b / driving));
        return values;
    }
}
