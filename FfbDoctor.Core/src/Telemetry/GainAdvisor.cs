namespace FfbDoctor.Core.Telemetry;

/// <summary>What one measured drive said about FFB Gain.</summary>
/// <param name="Factor">Multiply the current gain by this, and leave every other slider alone.</param>
/// <param name="Kind">
/// "raise" when clipping is within the target and the strongest forces stay well below the limit,
/// "lower" when it is above it, "keep" when the slider is right, "first-step" when the drive was
/// too clipped to say.
/// </param>
public sealed record GainAdvice(double Factor, string Kind, string Note, double TargetClippingPct);

/// <summary>
/// Turns a measured drive into a FFB Gain figure: the multiplier and when the reading is trustworthy.
/// </summary>
public static class GainAdvisor
{
    /// <summary>The clipping share, in percent, the advice aims for.</summary>
    public const double TargetClippingPct = 2.0;
    /// <summary>Below this share of the maximum force (98th percentile) there is room to raise.</summary>
    public const double RoomBelow = 0.90;
    /// <summary>Where the strongest forces should reach when there is room: just under the limit, so a rare spike still clips.</summary>
    public const double RaiseTo = 0.95;
    /// <summary>Never multiply by more: past it a wrong measurement changes everything.</summary>
    public const double MaxRaise = 1.5;
    /// <summary>Clipping above this is too destructive to read the headroom from.</summary>
    public const double EstimateUpToPct = 10.0;
    /// <summary>The suggested step when the drive was too clipped to measure.</summary>
    public const double FirstStep = 0.8;
    /// <summary>The lowest reduction the estimate is trusted with.</summary>
    public const double MinEstimated = 0.6;
    /// <summary>A drive shorter than this (minutes) says so: the figures are still right, the sample is thinner and a longer drive is surer.</summary>
    public const double ShortDriveMinutes = 3.0;

    /// <summary>
    /// What to suggest for one current gain. "raise" when the drive nearly never reaches the game's
    /// limit, "lower" when it clips past the target, "keep" when the strongest forces are at the
    /// limit and clipping sits at the target, and no factor when there is no drive to measure.
    /// </summary>
    public static GainAdvice? Advise(SessionMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        var shares = metrics.ForceDistribution;
        // No advice without driving time, a positive peak or a distribution to read.
        if (metrics.DrivingSeconds <= 0 || metrics.Peak <= 0 || shares.Count == 0) return null;
        var minutes = metrics.DrivingSeconds / 60.0;
        var shortDrive = minutes < ShortDriveMinutes
            ? $" Based on {Format(minutes, "0.#")} min of driving; a longer drive is surer."
            : string.Empty;
        GainAdvice Advice(double factor, string kind, string note) =>
            new(Math.Round(factor, 2), kind, note + shortDrive, TargetClippingPct);

        // Enough headroom to use: 98 % of the driving stays below RoomBelow.
        var q98 = Quantile(shares, 0.98);
        if (metrics.ClippingPct <= TargetClippingPct)
        {
            // Raises so the 98th percentile lands at RaiseTo, e.g. q98 0.6 gives 0.95 / 0.6 =
            // 1.58, capped to 1.5.
            if (q98 > 0 && q98 < RoomBelow)
                return Advice(Math.Min(MaxRaise, RaiseTo / q98), "raise",
                    $"Measured: 98 % of your driving stayed under {Format(q98 * 100, "0")} % of the game's maximum force, so there is room before it clips.");
            return Advice(1.0, "keep",
                $"Measured: clipping is under the {Format(TargetClippingPct, "0.#")} % target and the strongest forces already reach the limit.");
        }

        // Clipping above target, mild enough to read the forces just below the limit.
        if (metrics.ClippingPct <= EstimateUpToPct)
        {
            // Percent figures are turned into fractions, e.g. 5 % clipped against 2 % becomes 0.05
            // and 0.02.
            var estimated = EstimateFactor(shares, metrics.ClippingPct / 100, TargetClippingPct / 100);
            if (estimated is { } reduction)
                return Advice(reduction, "lower",
                    "Estimated: clipped peaks hide how strong they really were, so this extends the shape of the forces just below the limit. Drive again to check.");
        }

        // Too clipped to read the forces at all: step down once and measure again.
        return Advice(FirstStep, "first-step",
            $"A first step only: with {Format(metrics.ClippingPct, "0")} % clipped, how strong the peaks really are cannot be measured. Drive again after the change and measure.");
    }

    /// <summary>
    /// The multiplier that would bring clipping from <paramref name="clipped"/> down to
    /// <paramref name="target"/>: the strongest forces are read as a geometric decay over the
    /// band just below the game's limit.
    /// </summary>
    /// <returns>A single factor, or null when the distribution is not readable that way.</returns>
    public static double? EstimateFactor(IReadOnlyList<double> shares, double clipped, double target)
    {
        ArgumentNullException.ThrowIfNull(shares);
        if (clipped <= target || clipped <= 0) return null;
        // A is the upper tail share used to fit the decay: four times the clipped share, at most
        // half of the driving.
        var A = Math.Min(0.5, 4.0 * clipped);
        var t1 = Quantile(shares, 1.0 - A);
        if (t1 <= 0 || t1 >= 0.96f) return null;                  // already at the limit, or range collapsed
        // Fits exp decay between t1, where share A remains, and 0.98, where the clipped share
        // remains.
        var lambda = Math.Log(A / clipped) / (0.98f - t1);
        if (lambda <= 0 || !double.IsFinite(lambda)) return null;
        // The force level whose tail share would equal the target; scaling 0.98 down to it gives
        // the factor. Example: clipped 0.05, A 0.2, t1 0.7 gives lambda about 4.95, tNext about
        // 1.165, factor about 0.84.
        var tNext = 0.98f + Math.Log(clipped / target) / lambda;
        // Result always lies between MinEstimated and 0.99, so it always lowers.
        return Math.Clamp(0.98f / tNext, MinEstimated, 0.99);
    }

    /// <summary>
    /// The value x where the fraction <paramref name="p"/> of driving (time-weighted) sits at or
    /// below x, interpolated inside the bucket that crosses p: 0.0 to 1.0, over equal-width buckets.
    /// </summary>
    public static double Quantile(IReadOnlyList<double> shares, double p)
    {
        ArgumentNullException.ThrowIfNull(shares);
        var total = shares.Sum();
        // An empty or all-zero distribution yields 0, which callers treat as unreadable.
        if (total <= 0 || shares.Count == 0) return 0;
        var target = p * total;
        var accumulated = 0.0;
        var width = 1.0 / shares.Count;
        for (var i = 0; i < shares.Count; i++)
        {
            // Empty buckets are skipped so the interpolation never divides by zero.
            if (shares[i] > 0 && accumulated + shares[i] >= target)
                return (i + (target - accumulated) / shares[i]) * width;
            accumulated += shares[i];
        }
        // Reached only when rounding leaves the sum below target; the top of the range is
        // returned.
        return 1.0;
    }

    private static string Format(double value, string format) =>
        value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
}
